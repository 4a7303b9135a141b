using System.Windows;

namespace Melmebex.Cashbox.MVVM.Views.Dialogs
{
    /// <summary>
    /// Вопрос с ответами Да / Нет (ShowDialog: true - Да)
    /// </summary>
    public partial class QuestionDialog : Window
    {
        public QuestionDialog(string message, string title)
        {
            InitializeComponent();
            Title = title;
            MessageText.Text = message;
        }

        private void YesClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
