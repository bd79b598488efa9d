/*
 * Holds the record for one spot on a plate: grid position, relative placement and radius, quality
 * marks, noise, time correction and text labels. Every settable property raises PropertyChanged
 * through NotifyPropertyChanged. The one-based row and column views and the computed Name are
 * notified together with the values they depend on. Spots sort by row, then by column, and convert
 * to a (Row, Col) tuple. Two static fields are shared by all spots: a flag raised whenever any
 * spot's reference state is set, and a shared FireControl.
 */
using WeltaDor.ReportGeneration;
using System;
using System.Drawing;
using System.Linq;
using System.Xml.Serialization;


namespace WeltaDor
{
    using System;
    using System.Linq.Expressions;
    using System.Runtime.CompilerServices;
    using static SampleSpot;

    /// <summary>
    /// Represents a core microarray or microtiter well spot holding raw measurement states
    /// and physical registry properties.
    /// </summary>
    public class SampleSpot : ISampleSpot, IComparable<ISampleSpot>, System.ComponentModel.INotifyPropertyChanged
    {
        // Internal bindable tracking variables
        private int _timeCorrection;
        /// <summary>
        /// Zero-based grid indices. The parameterless constructor sets both to -1, meaning the spot
        /// is not yet on a grid.
        /// </summary>
        private int _row;
        private int _col;
        private int _userMarkRating;
        private bool _isReference;

        /// <summary>
        /// Alias type conversion to return a lightweight tuple (Row, Col) as the row/col coordinate identity.
        /// </summary>
        public static explicit operator (int Row, int Col)(SampleSpot spot)
        {
            // Only the grid position is carried over, so two spots at the same position convert to
            // equal tuples.
            return (spot.Row, spot.Col);
        }

        /// <summary>
        /// Gets or sets the spot's horizontal X-axis coordinate relative to the plate boundaries.
        /// </summary>
        public double RatioPositionX { get; set; }

        /// <summary>
        /// Gets or sets the spot's vertical Y-axis coordinate relative to the plate boundaries.
        /// </summary>
        public double RatioPositionY { get; set; }

        /// <summary>
        /// Gets or sets the custom spot radius ratio. NaN when unset.
        /// </summary>
        public double RatioRadius { get; set; } = double.NaN;

        /// <summary>
        /// Gets or sets the global plate-wide default radius ratio scaling.
        /// </summary>
        public double RatioRadiusDefault { get; set; } = double.NaN;

        /// <summary>
        /// Gets the active radius ratio, falling back to <see cref="RatioRadiusDefault"/> when
        /// individual well overrides are not set.
        /// </summary>
        public double RatioRadiusOrDefault
        {
            get
            {
                // NaN means unset, so an explicit radius wins whenever it is a number. If both
                // radii are NaN, the result is NaN.
                if (!double.IsNaN(RatioRadius))
                    return RatioRadius;
                return RatioRadiusDefault;
            }
        }

        /// <summary>
        /// Calculates the diameter of the spot, scaled from <see cref="RatioRadius"/> by a factor of 14200.
        /// </summary>
        public double Diameter => 14200f * RatioRadius;

        /// <summary>
        /// Initializes a new microtiter spot instance defaults tracking an invalid grid index.
        /// </summary>
        public SampleSpot() : this(-1, -1) { }

        // Backing fields
        private bool userMarkValid = true;
        private float _Noise = float.NaN;

        /// <summary>
        /// Gets or sets the unit correction indexes for this spot.
        /// </summary>
        public double[] SpotUnitCorrectionIndexes { get; set; } = new double[0];

        /// <summary>
        /// Gets or sets the satellite unit correction indexes for this spot.
        /// </summary>
        public double[] SatelliteUnitCorrectionIndexes { get; set; } = new double[0];

        // Text metadata fields
        private string _name = "";
        private string _comment = "";
        private string _stringColor = "";

        /// <summary>
        /// Initializes a core analysis spot instance assigned at given microtiter indices.
        /// </summary>
        /// <param name="row">Zero-based row index loaded from the source matrix.</param>
        /// <param name="col">Zero-based column index loaded from the source matrix.</param>
        public SampleSpot(int row, int col)
        {
            // Only the backing fields are written, so construction raises no PropertyChanged.
            this._row = row;
            this._col = col;
        }

        /// <summary>
        /// Gets or sets whether the single well spot registers as passing baseline layout requirements.
        /// </summary>
        public bool UserMarkValid
        {
            get { return userMarkValid; }
            set
            {
                userMarkValid = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the baseline noise variance figure. Default state is NaN.
        /// </summary>
        public float Noise
        {
            get { return _Noise; }
            set
            {
                _Noise = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the raw absolute millisecond adjustment offset used to rectify offset spot clocks.
        /// </summary>
        public int TimeCorrection
        {
            get { return _timeCorrection; }
            set
            {
                _timeCorrection = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the zero-based vertical row index of this element.
        /// Updating shifts will push secondary updates to user-index binders.
        /// </summary>
        public int Row
        {
            get { return _row; }
            set
            {
                _row = value;
                NotifyPropertyChanged();
                // RowPlusOne is computed from Row and has no field of its own, so bound views of
                // it need their own notice.
                NotifyPropertyChanged(nameof(RowPlusOne));
                NotifyPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Gets or sets the human-readable one-based row coordinate index matrix slice.
        /// </summary>
        public int RowPlusOne
        {
            get { return Row + 1; }
            set
            {
                // Writes through Row so the stored value and its notices stay in step. For
                // example, RowPlusOne = 3 sets Row to 2 and raises Row, RowPlusOne, Name, and then
                // RowPlusOne again.
                Row = value - 1;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the zero-based horizontal column index of this element.
        /// </summary>
        public int Col
        {
            get { return _col; }
            set
            {
                _col = value;
                NotifyPropertyChanged();
                // ColPlusOne is derived from Col, so it gets its own notice.
                NotifyPropertyChanged(nameof(ColPlusOne));
                NotifyPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Gets or sets the human-readable one-based column coordinate index matrix slice.
        /// </summary>
        public int ColPlusOne
        {
            get { return Col + 1; }
            set
            {
                // Stores Col as value minus 1; for example, ColPlusOne 1 gives column 0.
                Col = value - 1;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the quality rating assigned to the spot.
        /// </summary>
        public int UserMarkRating
        {
            get { return _userMarkRating; }
            set
            {
                _userMarkRating = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(UserMarkValid));
            }
        }

        /// <summary>
        /// Gets or sets the raw origin string matching platform carrier coordinate layout definitions.
        /// Updates also notify a change of <see cref="Name"/>.
        /// </summary>
        public string PlatePosition
        {
            get { return _PlatePosition; }
            set
            {
                _PlatePosition = value;
                NotifyPropertyChanged();
                // Name falls back to PlatePosition, so the displayed name may change as well.
                NotifyPropertyChanged(nameof(Name));
            }
        }
        string _PlatePosition = "";

        /// <summary>
        /// Gets or sets the optional custom identification tag label assigned to the spot.
        /// When unset, dynamically falls back to layout tokens or formatting indices.
        /// </summary>
        [ReportColumn(int.MaxValue, "", false)]
        public string Name
        {
            get
            {
                // The fallback order is explicit name, then plate position, then one-based
                // "row,col". For example, Row 0 and Col 4 with both strings empty give "1,5".
                if (_name != "")
                    return _name;
                if (PlatePosition != "")
                    return PlatePosition;
                return $"{RowPlusOne},{ColPlusOne}";
            }
            set
            {
                // Setting an empty string brings the fallback back into use.
                _name = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets a free-form text string note reviewed by quality analysts.
        /// </summary>
        public string Comment
        {
            get { return _comment; }
            set
            {
                _comment = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the target visual state string tag matching standard Web/.NET identifiers.
        /// </summary>
        public string StringColor
        {
            get { return _stringColor; }
            set
            {
                _stringColor = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets whether this specific element acts as a common reference well in relative calculation pipelines.
        /// Setting it raises the static <see cref="refChangedOnce"/> flag.
        /// </summary>
        public bool IsReference
        {
            get { return _isReference; }
            set
            {
                _isReference = value;
                // The flag is static, so a change on any spot marks it for all spots. It is set
                // even when the value does not change.
                refChangedOnce = true;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Dynamically reflects standard colors matching the assigned text string token identifiers.
        /// </summary>
        public Color? Color
        {
            get
            {
                // Looks up a color by the stored name and wraps the result as a nullable value.
                return System.Drawing.Color.FromName(_stringColor);
            }
        }

        /// <summary>
        /// Raises the standard update notification protocol event with an automatically resolved property details descriptor.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // Handlers run synchronously on the caller's thread. With no subscribers, nothing
            // happens.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Ordinal sorting comparison protocol comparing absolute microtiter indices.
        /// Sorts vertically by row index first, followed by horizontal column alignment.
        /// </summary>
        public int CompareTo(ISampleSpot other)
        {
            // Sorts by row first and then by column, returning only -1, 0 or 1. For example, (2,7)
            // compared with (3,0) gives -1.
            if (Row - other.Row != 0)
                return Math.Sign(Row - other.Row);
            return Math.Sign(Col - other.Col);
        }

        /// <inheritdoc />
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Static flag set whenever a reference assignment changes.
        /// </summary>
        [XmlIgnore]
        public static volatile bool refChangedOnce = true;

        /// <summary>
        /// Shared event control for spot state changes.
        /// </summary>
        [XmlIgnore]
        public static FireControl eventControl = new FireControl();
    }
}
