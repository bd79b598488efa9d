/*
 * One row or column line of the array selector. A row line's Value is a y pixel coordinate and a
 * column line's Value an x pixel coordinate; Value notifies, so the line drawn for it follows
 * every move. Whether it is a row is fixed when it is made. LinkedDisplayObject holds the drawn
 * line so it can be taken off the canvas when the line is removed. Lines order by Value, so a
 * list of them sorts into position order (AddSpots sorts its rows with List.Sort()).
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelreDor.ArraySelection
{
    public class LineRC : ObservableObject, IComparable<LineRC>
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

        public int CompareTo(LineRC other) => other is null ? 1 : Value.CompareTo(other.Value);
    }
}
