using System.Windows;

namespace Melmebex.Cashbox.MVVM.Views.Dialogs
{
    /// <summary>
    /// Предупреждение с кнопками (ShowDialog: true - первая кнопка)
    /// </summary>
    public partial class WarningDialog : Window
    {
        /// <summary>
        /// Предупреждение с одной кнопкой
        /// </summary>
        /// <param name="message">Текст</param>
        /// <param name="title">Заголовок</param>
        /// <param name="details">Подробности</param>
        /// <param name="buttonText">Текст кнопки</param>
        /// <param name="buttonStyle">Стиль кнопки: txtColorYes или txtColorNo</param>
        public WarningDialog(string message, string title, string details, string buttonText, string buttonStyle)
            : this(title, message, details, buttonText, null, null, true, false, false, true)
        {
            YesButton.Style = (Style)FindResource(buttonStyle);
        }

        /// <summary>
        /// Предупреждение с кнопками Да / Нет / Подробнее
        /// </summary>
        public WarningDialog(string title, string message, string details, string yesText, string noText, string detailsText,
            bool showYes, bool showNo, bool showDetails, bool showWarningSign)
        {
            InitializeComponent();
            Title = title;
            MessageText.Text = message;
            DetailsText.Text = details;
            YesButton.Content = yesText;
            NoButton.Content = noText;
            DetailsButton.Content = detailsText;
            YesButton.Visibility = showYes ? Visibility.Visible : Visibility.Collapsed;
            NoButton.Visibility = showNo ? Visibility.Visible : Visibility.Collapsed;
            DetailsButton.Visibility = showDetails ? Visibility.Visible : Visibility.Collapsed;
            WarningSign.Visibility = showWarningSign ? Visibility.Visible : Visibility.Collapsed;
        }

        private void YesClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void DetailsClick(object sender, RoutedEventArgs e)
        {
            DetailsText.Visibility = Visibility.Visible;
        }
    }
}
