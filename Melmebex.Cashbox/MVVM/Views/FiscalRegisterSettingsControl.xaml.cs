using System.Windows.Controls;

namespace Melmebex.Cashbox.MVVM.Views
{
    /// <summary>
    /// Поля подключения ФР, общие для окон подключения и настройки ККМ
    /// </summary>
    public partial class FiscalRegisterSettingsControl : UserControl
    {
        public FiscalRegisterSettingsControl()
        {
            InitializeComponent();
        }
    }
}
