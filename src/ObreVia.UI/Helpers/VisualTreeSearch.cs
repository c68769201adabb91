using System.Windows;
using System.Windows.Media;

namespace ObreVia.UI.Helpers
{
    /// <summary>
    /// Imported statically for the whole program, so views call these by name.
    /// </summary>
    public static class VisualTreeSearch
    {
        /// <summary>
        /// The nearest ancestor of type T, starting at the element itself. Mouse events can start
        /// on text runs, which are not visuals, so those climb through the logical tree.
        /// </summary>
        public static T? FindAncestor<T>(DependencyObject? element) where T : DependencyObject
        {
            while (element != null && element is not T)
            {
                element = element is Visual || element is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(element)
                    : LogicalTreeHelper.GetParent(element);
            }
            return element as T;
        }

        public static T? FindParent<T>(this DependencyObject view, DependencyObject? element) where T : DependencyObject
        {
            return FindAncestor<T>(element);
        }
    }
}
