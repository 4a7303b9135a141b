/*
 * Dialog window whose data context is a new PageProcessor view model. Its scroll handler keeps a
 * scroll viewer following new content unless the user has scrolled away from the bottom.
 * Left-button presses drag the window, and closing disposes the view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melmebex.Cashbox.MVVM.Views
{
    /// <summary>
    /// Логика взаимодействия для BankProcessingSettingsDialog.xaml
    /// </summary>
    public partial class BankProcessingSettingsDialog : Window
    {
        /// <summary>
        /// True while the viewer should follow growing content; it starts true so the first growth
        /// scrolls down.
        /// </summary>
        private bool _scrollToEnd = true;

        public BankProcessingSettingsDialog()
        {
            _scrollToEnd = true;
            InitializeComponent();
            DataContext = new PageProcessor();
        }

        private void ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var scroll = sender as ScrollViewer;
            if (scroll != null)
            {
                // An unchanged extent means the user scrolled, so following resumes only at the
                // bottom.
                if (e.ExtentHeightChange == 0)
                {
                    _scrollToEnd = false;
                    if (scroll.VerticalOffset == scroll.ScrollableHeight)
                    {
                        _scrollToEnd = true;
                    }
                }
                else if (_scrollToEnd)
                {
                    // Content grew while following, so jump to the new end.
                    scroll.ScrollToVerticalOffset(scroll.ExtentHeight);
                }
            }
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            var vm = DataContext as PageProcessor;
            if (vm != null)
            {
                vm.Dispose();
                if (!vm.IsConfirmed)
                {
                    // An unconfirmed close reports false to the ShowDialog caller.
                    DialogResult = false;
                }
            }
            base.OnClosing(e);
        }
    }
}
