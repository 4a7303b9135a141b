using System.ComponentModel;
using System.Windows;

namespace Melmebex.Cashbox.MVVM.Views
{
    /// <summary>
    /// Главное окно: состояние устройств; открывается из трея, при закрытии скрывается (РМК работает в трее)
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
            base.OnClosing(e);
        }
    }
}
