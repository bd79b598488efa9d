// Stand-in for Dirkster.AvalonDock (AvalonDock.Layout.LayoutRoot), written from this repo's callers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace AvalonDock.Layout
{
    /// <summary>
    /// Top of the layout tree: the root panel, the four anchor sides, the floating windows and the
    /// hidden anchorables, plus which content is active. A new root holds a panel with one empty
    /// document pane. Every node that joins or leaves the tree is reported through ElementAdded
    /// and ElementRemoved.
    /// </summary>
    public class LayoutRoot : LayoutElement, ILayoutContainer, IXmlSerializable
    {
        private LayoutPanel _rootPanel;
        private LayoutAnchorSide _topSide;
        private LayoutAnchorSide _rightSide;
        private LayoutAnchorSide _leftSide;
        private LayoutAnchorSide _bottomSide;
        private readonly LayoutElementCollection<LayoutFloatingWindow> _floatingWindows = new();
        private readonly LayoutElementCollection<LayoutAnchorable> _hidden = new();
        private LayoutContent _activeContent;
        private LayoutContent _lastFocusedDocument;

        public event EventHandler<LayoutElementEventArgs> ElementAdded;

        public event EventHandler<LayoutElementEventArgs> ElementRemoved;

        /// <summary>Raised after any change of the tree's shape; the DockingManager redraws on it.</summary>
        internal event EventHandler Updated;

        public LayoutRoot()
        {
            _floatingWindows.CollectionChanged += (s, e) => AdoptChildren(e);
            _hidden.CollectionChanged += (s, e) => AdoptChildren(e);
            var panel = new LayoutPanel();
            panel.Children.Add(new LayoutDocumentPane());
            RootPanel = panel;
            TopSide = new LayoutAnchorSide();
            RightSide = new LayoutAnchorSide();
            LeftSide = new LayoutAnchorSide();
            BottomSide = new LayoutAnchorSide();
        }

        public LayoutPanel RootPanel
        {
            get => _rootPanel;
            set => SetChild(ref _rootPanel, value, nameof(RootPanel));
        }

        public LayoutAnchorSide TopSide
        {
            get => _topSide;
            set => SetChild(ref _topSide, value, nameof(TopSide));
        }

        public LayoutAnchorSide RightSide
        {
            get => _rightSide;
            set => SetChild(ref _rightSide, value, nameof(RightSide));
        }

        public LayoutAnchorSide LeftSide
        {
            get => _leftSide;
            set => SetChild(ref _leftSide, value, nameof(LeftSide));
        }

        public LayoutAnchorSide BottomSide
        {
            get => _bottomSide;
            set => SetChild(ref _bottomSide, value, nameof(BottomSide));
        }

        public ObservableCollection<LayoutFloatingWindow> FloatingWindows => _floatingWindows;

        /// <summary>Anchorables hidden by the user, kept so they can be shown again.</summary>
        public ObservableCollection<LayoutAnchorable> Hidden => _hidden;

        /// <summary>
        /// The content that has the focus. Setting it deactivates the previous one and activates
        /// the new one; a document that becomes active is also remembered as LastFocusedDocument.
        /// </summary>
        public LayoutContent ActiveContent
        {
            get => _activeContent;
            set
            {
                if (_activeContent == value)
                    return;
                RaisePropertyChanging(nameof(ActiveContent));
                var old = _activeContent;
                _activeContent = value;
                if (old != null)
                    old.IsActive = false;
                if (value != null)
                    value.IsActive = true;
                if (value is LayoutDocument)
                    LastFocusedDocument = value;
                RaisePropertyChanged(nameof(ActiveContent));
            }
        }

        public LayoutContent LastFocusedDocument
        {
            get => _lastFocusedDocument;
            private set
            {
                if (_lastFocusedDocument == value)
                    return;
                RaisePropertyChanging(nameof(LastFocusedDocument));
                _lastFocusedDocument = value;
                RaisePropertyChanged(nameof(LastFocusedDocument));
            }
        }

        public IEnumerable<ILayoutElement> Children
        {
            get
            {
                if (RootPanel != null)
                    yield return RootPanel;
                if (TopSide != null)
                    yield return TopSide;
                if (RightSide != null)
                    yield return RightSide;
                if (LeftSide != null)
                    yield return LeftSide;
                if (BottomSide != null)
                    yield return BottomSide;
                foreach (var floatingWindow in _floatingWindows)
                    yield return floatingWindow;
                foreach (var hidden in _hidden)
                    yield return hidden;
            }
        }

        public int ChildrenCount => Children.Count();

        public void RemoveChild(ILayoutElement element)
        {
            if (element == RootPanel)
                RootPanel = null;
            else if (element == TopSide)
                TopSide = null;
            else if (element == RightSide)
                RightSide = null;
            else if (element == LeftSide)
                LeftSide = null;
            else if (element == BottomSide)
                BottomSide = null;
            else if (element is LayoutFloatingWindow floatingWindow)
                _floatingWindows.Remove(floatingWindow);
            else if (element is LayoutAnchorable anchorable)
                _hidden.Remove(anchorable);
        }

        internal void OnElementAdded(LayoutElement element)
        {
            ElementAdded?.Invoke(this, new LayoutElementEventArgs(element));
            OnLayoutUpdated();
        }

        /// <summary>
        /// A content that left the tree (closed, or inside a removed pane) stops being the active
        /// or last focused one.
        /// </summary>
        internal void OnElementRemoved(LayoutElement element)
        {
            if (_activeContent != null && _activeContent.Root != this)
                ActiveContent = null;
            if (_lastFocusedDocument != null && _lastFocusedDocument.Root != this)
                LastFocusedDocument = null;
            ElementRemoved?.Invoke(this, new LayoutElementEventArgs(element));
            OnLayoutUpdated();
        }

        internal void OnLayoutUpdated() => Updated?.Invoke(this, EventArgs.Empty);

        public XmlSchema GetSchema() => null;

        /// <summary>
        /// Writes RootPanel, TopSide, RightSide, LeftSide, BottomSide, FloatingWindows and Hidden
        /// as child elements, in that order.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement(nameof(RootPanel));
            RootPanel?.WriteXml(writer);
            writer.WriteEndElement();
            foreach (var (name, side) in new[] { (nameof(TopSide), TopSide), (nameof(RightSide), RightSide), (nameof(LeftSide), LeftSide), (nameof(BottomSide), BottomSide) })
            {
                writer.WriteStartElement(name);
                side?.WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteStartElement(nameof(FloatingWindows));
            foreach (var floatingWindow in _floatingWindows)
                LayoutXml.WriteElement(writer, floatingWindow);
            writer.WriteEndElement();
            writer.WriteStartElement(nameof(Hidden));
            foreach (var anchorable in _hidden)
                LayoutXml.WriteElement(writer, anchorable);
            writer.WriteEndElement();
        }

        /// <summary>Reads what WriteXml writes; parts missing from the XML stay as they are.</summary>
        public void ReadXml(XmlReader reader)
        {
            reader.MoveToContent();
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            reader.ReadStartElement();
            while (reader.MoveToContent() == XmlNodeType.Element)
            {
                switch (reader.LocalName)
                {
                    case nameof(RootPanel):
                        var panel = new LayoutPanel();
                        panel.ReadXml(reader);
                        RootPanel = panel;
                        break;
                    case nameof(TopSide):
                        TopSide = ReadSide(reader);
                        break;
                    case nameof(RightSide):
                        RightSide = ReadSide(reader);
                        break;
                    case nameof(LeftSide):
                        LeftSide = ReadSide(reader);
                        break;
                    case nameof(BottomSide):
                        BottomSide = ReadSide(reader);
                        break;
                    case nameof(FloatingWindows):
                        _floatingWindows.Clear();
                        foreach (var item in LayoutXml.ReadChildElements(reader))
                            _floatingWindows.Add((LayoutFloatingWindow)item);
                        break;
                    case nameof(Hidden):
                        _hidden.Clear();
                        foreach (var item in LayoutXml.ReadChildElements(reader))
                            _hidden.Add((LayoutAnchorable)item);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            reader.ReadEndElement();
        }

        private static LayoutAnchorSide ReadSide(XmlReader reader)
        {
            var side = new LayoutAnchorSide();
            side.ReadXml(reader);
            return side;
        }
    }
}
