using System;
using System.Windows;

namespace Melmebex.Cashbox.MVVM.Views
{
    /// <summary>
    /// Подключение банковского терминала, когда он ещё не выбран
    /// </summary>
    public partial class ConnectBankProcessingDialog : Window
    {
        public ConnectBankProcessingDialog()
        {
            InitializeComponent();
            DataContext = new BankProcessingViewModel();
        }

        /// <summary>
        /// Проверявшийся экземпляр освобождается: бизнес-логика создаёт свой по сохранённым настройкам
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            (DataContext as IDisposable)?.Dispose();
            base.OnClosed(e);
        }
    }
}
