// Stand-in for Dirkster.AvalonDock (AvalonDock.Layout floating windows), written from this repo's callers.
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace AvalonDock.Layout
{
    /// <summary>
    /// A window of the layout that floats outside the main panel; it holds one pane group.
    /// </summary>
    public abstract class LayoutFloatingWindow : LayoutElement, ILayoutContainer, IXmlSerializable
    {
        private protected abstract LayoutElement Panel { get; set; }

        public IEnumerable<ILayoutElement> Children
        {
            get
            {
                if (Panel != null)
                    yield return Panel;
            }
        }

        public int ChildrenCount => Panel == null ? 0 : 1;

        public void RemoveChild(ILayoutElement element)
        {
            // An element other than the panel leaves the panel in place in this stub, unlike
            // AvalonDock, which asserts that the element is the panel and then clears the panel.
            if (element == Panel)
                Panel = null;
        }

        public XmlSchema GetSchema() => null;

        public virtual void ReadXml(XmlReader reader)
        {
            reader.MoveToContent();
            foreach (var child in LayoutXml.ReadChildElements(reader))
                Panel = (LayoutElement)child;
        }

        public virtual void WriteXml(XmlWriter writer)
        {
            if (Panel != null)
                LayoutXml.WriteElement(writer, Panel);
        }
    }

    public class LayoutAnchorableFloatingWindow : LayoutFloatingWindow
    {
        private LayoutAnchorablePaneGroup _rootPanel;

        public LayoutAnchorablePaneGroup RootPanel
        {
            get => _rootPanel;
            set => SetChild(ref _rootPanel, value, nameof(RootPanel));
        }

        private protected override LayoutElement Panel
        {
            get => RootPanel;
            set => RootPanel = (LayoutAnchorablePaneGroup)value;
        }
    }

    public class LayoutDocumentFloatingWindow : LayoutFloatingWindow
    {
        private LayoutDocumentPaneGroup _rootPanel;

        public LayoutDocumentPaneGroup RootPanel
        {
            get => _rootPanel;
            set => SetChild(ref _rootPanel, value, nameof(RootPanel));
        }

        private protected override LayoutElement Panel
        {
            get => RootPanel;
            set => RootPanel = (LayoutDocumentPaneGroup)value;
        }
    }
}
