/*
 * One spot circle of the array selector, in image pixels. Center and Radius notify, so the
 * ellipse that ArraySelectorAuto binds to them follows every move and resize; the ellipse's
 * outline comes from LineBrush. LinkedDisplayObject holds that shape so it can be taken off the
 * canvas when the circle is removed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace WelreDor.ArraySelection
{
    public partial class Circle : ObservableObject
    {
        [ObservableProperty]
        Point center;
        [ObservableProperty]
        double radius;

        [ObservableProperty]
        Brush lineBrush = Brushes.Blue;

        public object LinkedDisplayObject { get; set; }
    }
}
