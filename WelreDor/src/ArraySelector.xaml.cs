/*
 * Hosts the image in a zoomable scroll viewer, with the control panel, the settings object and the
 * spot table beside it, above a Close button, and makes its own ArraySelectorDataModel. It
 * publishes three dependency properties for callers to set or bind: two boolean flags that start
 * true (editor panel and Close button shown) and one untyped settings object. The close button
 * and the typed data context are exposed as read-only properties, so an owner can attach its own
 * close handling and reach the model.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelreDor
{
    /// <summary>
    /// ArraySelector.xaml 的交互逻辑
    /// </summary>
    public partial class ArraySelector : UserControl
    {
        public ArraySelector()
        {
            InitializeComponent();
            DataContext = new ArraySelectorDataModel();
            // A rename raises UpdateDataGrid so the spot table shows the new names.
            DataModel.UpdateDataGrid = (s, e) => SpotsGrid.Items.Refresh();
        }

        #region Dependency Property        

        /// <summary>
        /// Registered with a metadata default of true, so the flag reads true until something sets
        /// or binds it.
        /// </summary>
        public static readonly DependencyProperty EditorVisibleProperty
            = DependencyProperty.Register("EditorVisible",
            typeof(bool),
            typeof(ArraySelector),
            new FrameworkPropertyMetadata() { DefaultValue = true });
        public bool EditorVisible
        {
            get { return (bool)GetValue(EditorVisibleProperty); }
            set { SetValue(EditorVisibleProperty, value); }
        }

        public static readonly DependencyProperty CompleteButtonVisibleProperty
            = DependencyProperty.Register("CompleteButtonVisible",
            typeof(bool),
            typeof(ArraySelector),
            new FrameworkPropertyMetadata() { DefaultValue = true });

        public bool CompleteButtonVisible
        {
            get { return (bool)GetValue(CompleteButtonVisibleProperty); }
            set { SetValue(CompleteButtonVisibleProperty, value); }
        }

        public static readonly DependencyProperty AdditionalSettingsProperty
            = DependencyProperty.Register("AdditionalSettings",
            typeof(object),
            typeof(ArraySelector)
            );

        public object AdditionalSettings
        {
            get { return GetValue(AdditionalSettingsProperty); }
            set { SetValue(AdditionalSettingsProperty, value); }
        }

        #endregion        

        public Button CloseButton => DialogCloseButton;
        /// <summary>
        /// Uses as, so it returns null whenever DataContext is unset or of another type.
        /// </summary>
        public ArraySelectorDataModel DataModel => DataContext as ArraySelectorDataModel;
    }
}
