using System.Windows;

namespace Melmebex.Cashbox.MVVM.Views
{
    /// <summary>
    /// Настройка подключенного ФР; отсюда же фискализация и проверка регистрации по id формы
    /// </summary>
    public partial class FiscalRegisterSettingsDialog : Window
    {
        public FiscalRegisterSettingsDialog()
        {
            InitializeComponent();
            DataContext = new FiscalRegisterSettingsViewModel();
        }
    }
}
