/*
 * Holds the position, size and outline brush of one circle marker, with its grid row, column and
 * an optional linked object; setting IsSelected turns the outline white or gray.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace WelreDor.DockingManagerUserControls
{
    public partial class VideoCircle : ObservableObject
    {
        [ObservableProperty]
        Point center;
        [ObservableProperty]
        double radius;

        public int Row;
        public int Column;
        private bool isSelected;
        public bool IsSelected
        { 
            get => isSelected; 
            // The blue default lasts only until IsSelected is first set.
            set { 
                if(value)
                    LineBrush = Brushes.White;
                else
                    LineBrush = Brushes.Gray;
                isSelected = value;
            }
        }

        [ObservableProperty]
        Brush lineBrush = Brushes.Blue;

        [ObservableProperty]
        public Visibility visibility;
        public object ?LinkedDisplayObject { get; set; }
    }
}
