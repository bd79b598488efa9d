// Stand-in for Dirkster.AvalonDock (AvalonDock.DockingManager), written from this repo's callers.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using AvalonDock.Layout;

[assembly: XmlnsDefinition("https://github.com/Dirkster99/AvalonDock", "AvalonDock")]

namespace AvalonDock
{
    /// <summary>
    /// Shows a LayoutRoot. Each panel or pane group becomes a grid of its children, side by side
    /// or stacked as its Orientation says, with splitters between them; each pane becomes a
    /// TabControl with one tab per document or anchorable. Contents of the anchor sides and of
    /// floating windows are shown as tabs of one more pane at the right; hidden anchorables are not
    /// shown. The view is rebuilt whenever the tree changes shape. Selecting or clicking into a
    /// tab makes its content the layout's ActiveContent, and activating or selecting a content in
    /// code brings its tab to the front. A tab whose content can close has a close button that
    /// calls LayoutContent.Close().
    /// </summary>
    public class DockingManager : ContentControl
    {
        /// <summary>
        /// The layout defaults to null here and nothing assigns one, unlike the library's
        /// DockingManager, which creates a LayoutRoot with a document pane of its own when it is
        /// constructed.
        /// </summary>
        public static readonly DependencyProperty LayoutProperty = DependencyProperty.Register(
            nameof(Layout), typeof(LayoutRoot), typeof(DockingManager),
            new FrameworkPropertyMetadata(null, (d, e) => ((DockingManager)d).OnLayoutChanged((LayoutRoot)e.OldValue, (LayoutRoot)e.NewValue)));

        private readonly Dictionary<LayoutContent, TabItem> _tabs = new();
        private readonly Dictionary<LayoutContent, TabControl> _paneOf = new();
        private bool _building;

        public LayoutRoot Layout
        {
            get => (LayoutRoot)GetValue(LayoutProperty);
            set => SetValue(LayoutProperty, value);
        }

        private void OnLayoutChanged(LayoutRoot oldLayout, LayoutRoot newLayout)
        {
            if (oldLayout != null)
            {
                oldLayout.Updated -= OnLayoutUpdated;
                oldLayout.PropertyChanged -= OnRootPropertyChanged;
            }
            if (newLayout != null)
            {
                newLayout.Updated += OnLayoutUpdated;
                newLayout.PropertyChanged += OnRootPropertyChanged;
            }
            Rebuild();
        }

        private void OnLayoutUpdated(object sender, System.EventArgs e) => Rebuild();

        private void OnRootPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LayoutRoot.ActiveContent) && Layout?.ActiveContent is LayoutContent active)
                Select(active);
        }

        private void OnContentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var content = (LayoutContent)sender;
            if (!_tabs.TryGetValue(content, out var tab))
                return;
            switch (e.PropertyName)
            {
                case nameof(LayoutContent.Content):
                    tab.Content = content.Content;
                    break;
                case nameof(LayoutContent.IsSelected) when content.IsSelected:
                    Select(content);
                    break;
            }
        }

        /// <summary>
        /// Every shape change throws the whole view away and builds it again; the library's
        /// DockingManager instead keeps one control per layout element and updates it in place.
        /// </summary>
        private void Rebuild()
        {
            _building = true;
            try
            {
                // Tabs are kept per content and moved into the new panes, so a content element
                // never has two parents.
                foreach (var pane in _paneOf.Values.Distinct().ToList())
                    pane.Items.Clear();
                _paneOf.Clear();

                var layout = Layout;
                var shown = new HashSet<LayoutContent>();
                UIElement view = layout?.RootPanel == null ? null : Build(layout.RootPanel, shown);

                // The library opens floating windows as separate windows and shows anchor-side
                // contents as auto-hide tabs along the edges; this stub puts all of them into one
                // tab pane docked at the right.
                var others = layout == null
                    ? new List<LayoutContent>()
                    : layout.Descendents().OfType<LayoutContent>().Where(c => !shown.Contains(c) && c.Parent != layout).ToList();
                if (others.Count > 0)
                {
                    var grid = new Grid();
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
                    if (view != null)
                        grid.Children.Add(view);
                    var splitter = NewSplitter(true);
                    Grid.SetColumn(splitter, 1);
                    grid.Children.Add(splitter);
                    var side = BuildPane(others, shown);
                    Grid.SetColumn(side, 2);
                    grid.Children.Add(side);
                    view = grid;
                }

                foreach (var gone in _tabs.Keys.Where(c => !shown.Contains(c)).ToList())
                {
                    _tabs[gone].Content = null;
                    gone.PropertyChanged -= OnContentPropertyChanged;
                    _tabs.Remove(gone);
                }

                // The built view becomes this control's own Content, whereas the library's
                // DockingManager derives from Control and shows its layout through its template.
                Content = view;
            }
            finally
            {
                _building = false;
            }
            if (Layout?.ActiveContent is LayoutContent active)
                Select(active);
        }

        private UIElement Build(ILayoutElement element, ISet<LayoutContent> shown)
        {
            switch (element)
            {
                case ILayoutOrientableGroup group:
                    return BuildGroup(group, shown);
                case ILayoutContainer pane:
                    return BuildPane(pane.Children.OfType<LayoutContent>(), shown);
                default:
                    return null;
            }
        }

        private UIElement BuildGroup(ILayoutOrientableGroup group, ISet<LayoutContent> shown)
        {
            var grid = new Grid();
            bool horizontal = group.Orientation == Orientation.Horizontal;
            int index = 0;
            foreach (var child in group.Children)
            {
                var view = Build(child, shown);
                if (view == null)
                    continue;
                if (index > 0)
                    Place(grid, NewSplitter(horizontal), index++, horizontal, GridLength.Auto);
                Place(grid, view, index++, horizontal, new GridLength(1, GridUnitType.Star));
            }
            return grid;
        }

        private static void Place(Grid grid, UIElement view, int index, bool horizontal, GridLength size)
        {
            if (horizontal)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = size });
                Grid.SetColumn(view, index);
            }
            else
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = size });
                Grid.SetRow(view, index);
            }
            grid.Children.Add(view);
        }

        private static GridSplitter NewSplitter(bool horizontal)
        {
            var splitter = new GridSplitter
            {
                ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            if (horizontal)
                splitter.Width = 4;
            else
                splitter.Height = 4;
            return splitter;
        }

        private TabControl BuildPane(IEnumerable<LayoutContent> contents, ISet<LayoutContent> shown)
        {
            var pane = new TabControl();
            pane.SelectionChanged += OnPaneSelectionChanged;
            pane.PreviewMouseDown += OnPanePreviewMouseDown;
            TabItem selected = null;
            foreach (var content in contents)
            {
                var tab = GetTab(content);
                pane.Items.Add(tab);
                _paneOf[content] = pane;
                shown.Add(content);
                if (content.IsSelected)
                    selected = tab;
            }
            if (selected != null)
                pane.SelectedItem = selected;
            return pane;
        }

        private TabItem GetTab(LayoutContent content)
        {
            if (_tabs.TryGetValue(content, out var tab))
                return tab;

            var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            title.SetBinding(TextBlock.TextProperty, new Binding(nameof(LayoutContent.Title)) { Source = content });
            var close = new Button
            {
                Content = "\u00D7",
                Margin = new Thickness(6, 0, 0, 0),
                Padding = new Thickness(3, 0, 3, 0),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Focusable = false,
            };
            close.SetBinding(VisibilityProperty, new Binding(nameof(LayoutContent.CanClose)) { Source = content, Converter = new BooleanToVisibilityConverter() });
            // Close is called directly, so the DocumentClosing and DocumentClosed events that the
            // library's DockingManager raises for documents never fire here, and closing cannot be
            // cancelled.
            close.Click += (s, e) => content.Close();
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(title);
            header.Children.Add(close);
            header.SetBinding(ToolTipProperty, new Binding(nameof(LayoutContent.ToolTip)) { Source = content });

            tab = new TabItem { Header = header, Content = content.Content, Tag = content };
            _tabs[content] = tab;
            content.PropertyChanged += OnContentPropertyChanged;
            return tab;
        }

        private void Select(LayoutContent content)
        {
            if (_tabs.TryGetValue(content, out var tab) && _paneOf.TryGetValue(content, out var pane))
                pane.SelectedItem = tab;
        }

        private void OnPaneSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes of lists inside a content bubble up here too; only the pane's own count.
            if (_building || e.OriginalSource != sender)
                return;
            Activate((TabControl)sender);
        }

        private void OnPanePreviewMouseDown(object sender, MouseButtonEventArgs e) => Activate((TabControl)sender);

        private void Activate(TabControl pane)
        {
            if (Layout != null && pane.SelectedItem is TabItem { Tag: LayoutContent content })
                Layout.ActiveContent = content;
        }
    }
}
