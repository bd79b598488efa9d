// Stand-in for Dirkster.AvalonDock (AvalonDock.Controls.Extentions), written from this repo's callers.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace AvalonDock.Controls
{
    public static class Extentions
    {
        /// <summary>
        /// The nearest ancestor of type T, climbing the logical tree and, where an element has no
        /// logical parent, the visual tree.
        /// </summary>
        public static T FindLogicalAncestor<T>(this DependencyObject dependencyObject) where T : class
        {
            var target = dependencyObject;
            do
            {
                var current = target;
                target = LogicalTreeHelper.GetParent(current);
                if (target == null && (current is Visual || current is Visual3D))
                    target = VisualTreeHelper.GetParent(current);
            }
            while (target != null && target is not T);
            return target as T;
        }
    }
}
