/*
 * One row or column line of the array selector. A row line's Value is a y pixel coordinate and a
 * column line's Value an x pixel coordinate; Value notifies, so the line drawn for it follows
 * every move. Whether it is a row is fixed when it is made. LinkedDisplayObject holds the drawn
 * line so it can be taken off the canvas when the line is removed.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelreDor.ArraySelection
{
    public class LineRC : ObservableObject
    {
        public LineRC(bool isRow)
        {
            IsRow = isRow;
        }

        public bool IsRow { get; }

        private double value;
        public double Value
        {
            get => value;
            set => SetProperty(ref this.value, value);
        }

        public object LinkedDisplayObject { get; set; }
    }
}
