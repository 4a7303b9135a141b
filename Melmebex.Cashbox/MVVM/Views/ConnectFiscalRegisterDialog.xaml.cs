using System.Windows;

namespace Melmebex.Cashbox.MVVM.Views
{
    /// <summary>
    /// Подключение ФР, когда он ещё не выбран
    /// </summary>
    public partial class ConnectFiscalRegisterDialog : Window
    {
        public ConnectFiscalRegisterDialog()
        {
            InitializeComponent();
            DataContext = new FiscalRegisterSettingsViewModel();
        }
    }
}
