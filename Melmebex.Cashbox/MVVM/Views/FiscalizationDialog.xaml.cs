using System.Windows;

namespace Melmebex.Cashbox.MVVM.Views
{
    /// <summary>
    /// Фискализация ФР по форме с сервера
    /// </summary>
    public partial class FiscalizationDialog : Window
    {
        internal FiscalizationDialog(FiscalizationViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
