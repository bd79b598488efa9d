// Stand-in for Dirkster.AvalonDock (AvalonDock.Layout interfaces), written from this repo's callers.
using System.Collections.Generic;
using System.Windows.Controls;

namespace AvalonDock.Layout
{
    /// <summary>A node of the layout tree.</summary>
    public interface ILayoutElement
    {
        ILayoutContainer Parent { get; }

        LayoutRoot Root { get; }
    }

    /// <summary>A node that holds other nodes.</summary>
    public interface ILayoutContainer : ILayoutElement
    {
        IEnumerable<ILayoutElement> Children { get; }

        int ChildrenCount { get; }

        void RemoveChild(ILayoutElement element);
    }

    /// <summary>A pane or pane group: what a layout prunes when it is empty.</summary>
    public interface ILayoutPane : ILayoutContainer
    {
    }

    /// <summary>What a LayoutPanel may hold.</summary>
    public interface ILayoutPanelElement : ILayoutElement
    {
    }

    public interface ILayoutDocumentPane : ILayoutPane, ILayoutPanelElement
    {
    }

    public interface ILayoutAnchorablePane : ILayoutPane, ILayoutPanelElement
    {
    }

    /// <summary>A group that lays its children side by side or one above the other.</summary>
    public interface ILayoutOrientableGroup : ILayoutContainer
    {
        Orientation Orientation { get; set; }
    }
}
