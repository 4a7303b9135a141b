using System.Linq;
using System.Windows;

namespace Melmebex.Cashbox.MVVM.Views
{
    /// <summary>
    /// Поиск открытых окон приложения
    /// </summary>
    internal static class WindowLocator
    {
        /// <summary>
        /// Открыто ли окно типа T (с заголовком title, если он задан)
        /// </summary>
        public static bool HasOpenWindow<T>(string title) where T : Window
        {
            return Application.Current.Windows.OfType<T>()
                .Any(w => w.IsVisible && (string.IsNullOrEmpty(title) || w.Title == title));
        }
    }
}
