// Stand-in for Dirkster.AvalonDock (AvalonDock.Layout.LayoutExtensions), written from this repo's callers.
using System.Collections.Generic;

namespace AvalonDock.Layout
{
    public static class LayoutExtensions
    {
        /// <summary>Every node below the element, depth first, parents before their children.</summary>
        public static IEnumerable<ILayoutElement> Descendents(this ILayoutElement element)
        {
            if (element is ILayoutContainer container)
            {
                foreach (var child in container.Children)
                {
                    yield return child;
                    foreach (var descendent in child.Descendents())
                        yield return descendent;
                }
            }
        }

        /// <summary>The nearest ancestor of type T, or null.</summary>
        public static T FindParent<T>(this ILayoutElement element) where T : class
        {
            ILayoutElement parent = element.Parent;
            while (parent != null && parent is not T)
                parent = parent.Parent;
            return parent as T;
        }
    }
}
