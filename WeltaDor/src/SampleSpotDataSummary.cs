/*
 * Groups display spots under a name that notifies bound views when it changes. The constructor
 * copies the given spots into a private list. Adding or removing spots in the source sequence
 * later does not change the group, but the spot objects themselves are shared.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace WeltaDor
{
    /// <summary>
    /// Aggregates a subset of <see cref="SampleSpotDisplayModel"/> elements into a named group.
    /// </summary>
    public class SampleSpotDataSummary : INotifyPropertyChanged
    {
        /// <summary>
        /// Filled once by the constructor with a copy of the spot sequence.
        /// </summary>
        [XmlIgnore]
        private List<SampleSpotDisplayModel> LinkedSpots;
        /// <summary>
        /// Public backing field. Writing it directly skips the change notice that Name raises.
        /// </summary>
        public string name;
        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The display name of the group, raising a change notification when set.
        /// </summary>
        public string Name
        {
            get { return name; }
            set
            {
                // An equal name returns early, so assigning the same name raises no event.
                if (name == value)
                    return;
                name = value;
                NotifyPropertyChanged();
            }
        }
        public void RefreshData()
        {
            
        }

        /// <summary>
        /// Initializes a new <see cref="SampleSpotDataSummary"/> from a collection of well-level spots.
        /// </summary>
        /// <param name="groupedSpots">
        /// The spot measurements forming a logical group (e.g., all wells in one plate, row, or column).
        /// </param>
        public SampleSpotDataSummary(IEnumerable<SampleSpotDisplayModel> groupedSpots)
        {
            // ToList copies the sequence. A null argument throws here.
            LinkedSpots = groupedSpots.ToList();
        }
    }
}
