// Stand-in for MaterialDesignThemes (MaterialDesignThemes.Wpf.TextFieldAssist), written from this repo's callers.
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Draws a grey prefix inside a TextBox with one adorner per box, created once the box is
    /// loaded and has an adorner layer, and widens the box's left padding by the prefix's width.
    /// </summary>
    public static class TextFieldAssist
    {
        /// <summary>
        /// Text shown in grey inside a TextBox, before its own text. The TextBox's left padding
        /// grows by the width of the prefix so the typed text starts after it.
        /// </summary>
        public static readonly DependencyProperty PrefixTextProperty = DependencyProperty.RegisterAttached(
            "PrefixText", typeof(string), typeof(TextFieldAssist), new PropertyMetadata(null, OnPrefixTextChanged));

        public static void SetPrefixText(DependencyObject element, string value) => element.SetValue(PrefixTextProperty, value);

        public static string GetPrefixText(DependencyObject element) => (string)element.GetValue(PrefixTextProperty);

        private static void OnPrefixTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TextBox textBox)
                return;
            // The adorner needs the adorner layer, which exists once the box is in a window; it is
            // looked up again each time the box is loaded.
            if (e.OldValue == null)
                textBox.Loaded += (s, args) => ShowPrefix(textBox);
            if (textBox.IsLoaded)
                ShowPrefix(textBox);
        }

        private static void ShowPrefix(TextBox textBox)
        {
            var layer = AdornerLayer.GetAdornerLayer(textBox);
            if (layer == null)
                return;
            var adorner = layer.GetAdorners(textBox)?.OfType<PrefixAdorner>().FirstOrDefault();
            if (adorner == null)
            {
                adorner = new PrefixAdorner(textBox);
                layer.Add(adorner);
            }
            adorner.Update();
        }

        private sealed class PrefixAdorner : Adorner
        {
            private readonly TextBox _textBox;
            private readonly double _baseLeftPadding;

            public PrefixAdorner(TextBox textBox) : base(textBox)
            {
                _textBox = textBox;
                _baseLeftPadding = textBox.Padding.Left;
                IsHitTestVisible = false;
            }

            public void Update()
            {
                var padding = _textBox.Padding;
                // The left padding is rebuilt from the value captured at construction, so repeated
                // updates don't add up: a base of 4 and a 30-wide prefix give 34.
                _textBox.Padding = new Thickness(_baseLeftPadding + Format().WidthIncludingTrailingWhitespace, padding.Top, padding.Right, padding.Bottom);
                InvalidateVisual();
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                var text = Format();
                var x = _textBox.BorderThickness.Left + _baseLeftPadding + 2;
                var y = (_textBox.ActualHeight - text.Height) / 2;
                drawingContext.DrawText(text, new Point(x, y));
            }

            private FormattedText Format()
            {
                var prefix = GetPrefixText(_textBox);
                return new FormattedText(
                    string.IsNullOrEmpty(prefix) ? string.Empty : prefix + " ",
                    CultureInfo.CurrentUICulture,
                    _textBox.FlowDirection,
                    new Typeface(_textBox.FontFamily, _textBox.FontStyle, _textBox.FontWeight, _textBox.FontStretch),
                    _textBox.FontSize,
                    Brushes.Gray,
                    VisualTreeHelper.GetDpi(_textBox).PixelsPerDip);
            }
        }
    }
}
