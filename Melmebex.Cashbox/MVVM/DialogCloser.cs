using System.Windows;

namespace Melmebex.Cashbox.MVVM
{
    /// <summary>
    /// Closes a dialog window when its view model sets DialogResult
    /// (bound in XAML: mvvm:DialogCloser.DialogResult="{Binding DialogResult}")
    /// </summary>
    public static class DialogCloser
    {
        public static readonly DependencyProperty DialogResultProperty = DependencyProperty.RegisterAttached(
            "DialogResult", typeof(bool?), typeof(DialogCloser), new PropertyMetadata(OnDialogResultChanged));

        public static void SetDialogResult(Window target, bool? value)
        {
            target.SetValue(DialogResultProperty, value);
        }

        public static bool? GetDialogResult(Window target)
        {
            return (bool?)target.GetValue(DialogResultProperty);
        }

        private static void OnDialogResultChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is Window window) || !(e.NewValue is bool result))
            {
                return;
            }

            // результат, заданный до показа окна, применяется, когда окно показано
            if (window.IsVisible)
            {
                window.DialogResult = result;
            }
            else
            {
                window.Loaded += (sender, args) => window.DialogResult = result;
            }
        }
    }
}
