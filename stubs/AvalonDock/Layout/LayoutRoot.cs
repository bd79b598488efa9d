// Stand-in for Dirkster.AvalonDock (AvalonDock.Layout.LayoutRoot), written from this repo's callers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Schema;

namespace AvalonDock.Layout
{
    /// <summary>
    /// Top of the layout tree: the root panel, the four anchor sides, the floating windows and the
    /// hidden anchorables, plus which content is active. A new root holds a panel with one empty
    /// document pane. Every node that joins the tree is reported through ElementAdded.
    /// </summary>
    public class LayoutRoot : LayoutElement, ILayoutContainer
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
        /// The content that has the focus. Setting it selects the new one in its pane and stamps
        /// its activation time; a document that becomes active is also remembered as
        /// LastFocusedDocument.
        /// </summary>
        public LayoutContent ActiveContent
        {
            get => _activeContent;
            set
            {
                if (_activeContent == value)
                    return;
                RaisePropertyChanging(nameof(ActiveContent));
                _activeContent = value;
                if (value != null)
                {
                    value.IsSelected = true;
                    value.LastActivationTimeStamp = DateTime.Now;
                }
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
        internal void OnElementRemoved()
        {
            if (_activeContent != null && _activeContent.Root != this)
                ActiveContent = null;
            if (_lastFocusedDocument != null && _lastFocusedDocument.Root != this)
                LastFocusedDocument = null;
            OnLayoutUpdated();
        }

        internal void OnLayoutUpdated() => Updated?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// The schema part of IXmlSerializable for a derived root that reads and writes itself.
        /// </summary>
        public XmlSchema GetSchema() => null;
    }
}
