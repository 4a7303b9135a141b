using System.Collections.ObjectModel;
using System.Windows;

namespace Melmebex.Cashbox.MVVM.Views.Dialogs
{
    /// <summary>
    /// Лог документов, напечатанных эмулятором ФР (строки дописываются, пока окно открыто)
    /// </summary>
    public partial class ReceiptDialog : Window
    {
        public ReceiptDialog(string title, ObservableCollection<string> receipts)
        {
            InitializeComponent();
            Title = title;
            Receipts.ItemsSource = receipts;
        }
    }
}
