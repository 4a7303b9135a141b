using System.Windows;

namespace Melmebex.Cashbox.MVVM.Views
{
    /// <summary>
    /// Проверка регистрации ФР по форме с сервера (закрывается сама, когда проверка пройдена)
    /// </summary>
    public partial class QueryRegisterDialog : Window
    {
        internal QueryRegisterDialog(QueryRegisterDialogViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
