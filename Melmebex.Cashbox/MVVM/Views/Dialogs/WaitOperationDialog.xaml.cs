/*
 * Shows an operation message in a wait window whose caption falls back to a default when no title
 * is given; pressing the left mouse button drags the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melmebex.Cashbox.MVVM.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for WaitOperationDialog.xaml
    /// </summary>
    public partial class WaitOperationDialog : Window
    {
        public WaitOperationDialog(string text, string title = null)
        {
            InitializeComponent();
            // A null or empty title both get the default caption.
            Title.Text = string.IsNullOrEmpty(title) ? "Подождите" : title;
            OperationText.Text = text;
        }

        private void WindowMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, so other buttons are ignored.
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }
            DragMove();
        }
    }
}
