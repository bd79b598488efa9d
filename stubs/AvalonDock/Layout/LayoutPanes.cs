// Stand-in for Dirkster.AvalonDock (AvalonDock.Layout panels, panes, pane groups and anchor sides), written from this repo's callers.
using System.Xml;

namespace AvalonDock.Layout
{
    /// <summary>The panel that lays panes and pane groups out side by side or stacked.</summary>
    public class LayoutPanel : LayoutOrientableGroup<ILayoutPanelElement>, ILayoutPanelElement
    {
        private bool _canDock = true;

        public bool CanDock
        {
            get => _canDock;
            set
            {
                if (_canDock == value)
                    return;
                RaisePropertyChanging(nameof(CanDock));
                _canDock = value;
                RaisePropertyChanged(nameof(CanDock));
            }
        }

        protected override void ReadAttributes(XmlReader reader)
        {
            base.ReadAttributes(reader);
            if (reader.MoveToAttribute(nameof(CanDock)))
                CanDock = bool.Parse(reader.Value);
        }

        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);
            if (!CanDock)
                writer.WriteAttributeString(nameof(CanDock), "false");
        }
    }

    /// <summary>A pane of documents (or anchorables) shown as tabs.</summary>
    public class LayoutDocumentPane : LayoutGroup<LayoutContent>, ILayoutDocumentPane
    {
    }

    public class LayoutDocumentPaneGroup : LayoutOrientableGroup<ILayoutDocumentPane>, ILayoutDocumentPane
    {
    }

    /// <summary>A pane of anchorables shown as tabs.</summary>
    public class LayoutAnchorablePane : LayoutGroup<LayoutAnchorable>, ILayoutAnchorablePane
    {
    }

    public class LayoutAnchorablePaneGroup : LayoutOrientableGroup<ILayoutAnchorablePane>, ILayoutAnchorablePane
    {
    }

    /// <summary>One edge of the layout (top, right, left or bottom) holding auto-hidden groups.</summary>
    public class LayoutAnchorSide : LayoutGroup<LayoutAnchorGroup>
    {
    }

    public class LayoutAnchorGroup : LayoutGroup<LayoutAnchorable>
    {
    }
}
