/*
 * Lets the user choose one of the discovered binding models and edit it: the chosen model becomes
 * the control's DataContext, the plot control picks up its Plot, and the list rebuilds one row per
 * numeric property by reflection. Each row holds a text box bound to the property, plus a slider
 * when a complete Range attribute gives limits. Min and Max companions of ranged properties are
 * left out, since the slider already covers their limits.
 */
using MaterialDesignThemes.Wpf;
using ScottPlot.WPF;
using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

namespace WelreDor.BindingModels
{
    /// <summary>
    /// BasicBinding.xaml の相互作用ロジック
    /// </summary>
    public partial class BasicBinding : UserControl
    {
        public BasicBinding()
        {
            InitializeComponent();
            // Reading AvaliableModels runs the base class's static constructor, which fills the
            // list before the combo box shows it.
            ModelTypeComboBox.ItemsSource = AbstractBindingDataModel.AvaliableModels; 
        }

        private void WpfPlot_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is WpfPlotBase plotControl)
            {
                // The same Plot instance only needs a redraw; a different Plot is handed to the
                // control with Reset first, and values that are not a Plot are ignored.
                if (e.OldValue == e.NewValue)
                {
                    // 値が無変化だった場合
                    plotControl.Refresh();
                    return;
                }


                if (e.NewValue is ScottPlot.Plot newValue)
                {
                    // 新規値だった場合
                    plotControl.Reset(newValue);
                    plotControl.Refresh();
                }
            }
        }

        private void ModelTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // DataContext flows down to the plot binding and the list box, which triggers both
            // DataContextChanged handlers.
            DataContext = ModelTypeComboBox.SelectedItem;
        }
        private void ModelTypeChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            FileListBox.Items.Clear();

            // ModelType = DataContextのType
            Type modelType = DataContext.GetType();

            // ModelTypeの全プロパティーを取得
            foreach (var prop in modelType.GetProperties())
            {
                // Name が ∼Min or ∼Max で終了し，「対応する」Rangeで制限されていた場合無視する
                if (prop.Name.EndsWith("Min") || prop.Name.EndsWith("Max"))
                {
                    // Dropping the last three characters maps KdMin to Kd, for example; the row is
                    // skipped only when that base property exists and carries a Range.
                    PropertyInfo relatedProp = modelType.GetProperty(prop.Name[0..^3]);
                    if (relatedProp is not null && relatedProp.GetCustomAttribute(typeof(RangeAttribute)) is not null)
                    {
                        continue;
                    }
                }

                // バインド用
                string propertyTypeName = prop.PropertyType.FullName;
                // Only double, float and int properties get a row, so strings, Plot and other
                // types are skipped.
                switch (propertyTypeName)
                {
                    case "System.Double":
                    case "System.Single":
                    case "System.Int32":

                        // int or float なら Slider と Binging 追加

                        // 下に表示
                        StackPanel panel = new StackPanel()
                        {
                            Orientation = Orientation.Horizontal
                        };

                        TextBox valueBox = new TextBox();
                        panel.Children.Add(valueBox);

                        FileListBox.Items.Add(panel);

                        // The binding path resolves against the model inherited from the list box,
                        // and the same Binding is later applied to both the slider and the text
                        // box so they edit one property.
                        Binding binding = new Binding(prop.Name);
                        if (prop.PropertyType.FullName != "System.Int32")
                        {
                            // Non-integer values are shown in exponent form, for example 0.5 as
                            // 5.0E-001.
                            binding.StringFormat = "E1";
                        }

                        // 変更不能なフィールドの場合
                        if (!prop.CanWrite)
                        {
                            // Getter-only properties such as MaxConcentrationMolar are shown but
                            // cannot be edited.
                            binding.Mode = BindingMode.OneWay;
                            valueBox.IsEnabled = false;
                        }

                        // Rangeアトリビュートがある場合
                        if (prop.GetCustomAttribute(typeof(RangeAttribute)) is RangeAttribute rangeAttribute)
                        {
                            // Range bounds arrive boxed as int or double; any other boxed type
                            // gives NaN and no slider.
                            var min = (rangeAttribute.Minimum as int?) ?? (rangeAttribute.Minimum as double?) ?? double.NaN;
                            var max = (rangeAttribute.Maximum as int?) ?? (rangeAttribute.Maximum as double?) ?? double.NaN;

                            if (double.IsNaN(min) || double.IsNaN(max))
                            {
                                // どちらかか欠損していた場合
                            }
                            else
                            {
                                // 完結していた場合 Range制限付きスライダーを一緒に表示
                                var slider = new Slider();
                                slider.Minimum = min;
                                slider.Maximum = max;

                                BindingOperations.SetBinding(slider, Slider.ValueProperty, binding);
                                panel.Children.Add(slider);
                            }
                        }

                        // The property name serves as the field's label.
                        TextFieldAssist.SetPrefixText(valueBox, prop.Name);
                        BindingOperations.SetBinding(valueBox, TextBox.TextProperty, binding);

                        break;
                }
            }
        }
    }
}
