/*
 * A Slider that shows its value through a format string as its tooltip, for example
 * ValueFormat "Video At {0}s" shows "Video At 12.5s" at value 12.5. The tooltip is rebuilt
 * whenever the value or the format changes.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelreDor.GeneralPurposedControls;
public class FormattedSlider : Slider
{
    public static readonly DependencyProperty ValueFormatProperty =
    DependencyProperty.Register(
    "ValueFormat",
    typeof(string),
    typeof(FormattedSlider),
    new PropertyMetadata("{0}", (d, e) => ((FormattedSlider)d).UpdateToolTip()));
    public string ValueFormat
    {
        get { return (string)GetValue(ValueFormatProperty); }
        set { SetValue(ValueFormatProperty, value); }
    }

    protected override void OnValueChanged(double oldValue, double newValue)
    {
        base.OnValueChanged(oldValue, newValue);
        UpdateToolTip();
    }

    private void UpdateToolTip()
    {
        ToolTip = string.Format(ValueFormat, Value);
    }
}
