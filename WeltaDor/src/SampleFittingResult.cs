/*
 * Holds kinetic fit values for one SampleSpot and exposes the spot's identity and user-mark
 * properties through forwarding members. Reads and writes of those members go straight to the
 * spot. Only the rate, affinity, RMax and ChiSq values live on this object.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WeltaDor
{
    public class SampleFittingResult
    {
        public readonly SampleSpot correspondingSpot;

        public SampleFittingResult(SampleSpot correspondingSpot)
        {
            this.correspondingSpot = correspondingSpot;
        }

        /// <summary>
        /// Backs notifications raised by this object itself. NotifyPropertyChanged fills in the
        /// calling member's name and reaches only handlers added through PropertyChanged below.
        /// </summary>
        private event PropertyChangedEventHandler _propertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            this._propertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Adding a handler subscribes it both to the spot's event and to this object's own event,
        /// and removing a handler undoes both. The spot must not be null, or adding a handler
        /// throws.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add {
                this.correspondingSpot.PropertyChanged += value;
                this._propertyChanged += value;
            }
            remove
            {
                this.correspondingSpot.PropertyChanged -= value;
                this._propertyChanged -= value;
            }
        }

        #region convience
        /// <summary>
        /// These setters write to the spot, not to this object.
        /// </summary>
        public bool UserMarkValid
        {
            get => correspondingSpot.UserMarkValid;
            set => correspondingSpot.UserMarkValid = value;
        }
        public int Row => correspondingSpot.Row;
        public int Col => correspondingSpot.Col;
        public int UserMarkRating
        {
            get => correspondingSpot.UserMarkRating;
            set => correspondingSpot.UserMarkRating = value;
        }
        public string PlatePosition
        {
            get => correspondingSpot.PlatePosition;
            set => correspondingSpot.PlatePosition = value;
        }
        public string Name
        {
            get => correspondingSpot.Name;
            set => correspondingSpot.Name = value;
        }
        public string Comment
        {
            get => correspondingSpot.Comment;
            set => correspondingSpot.Comment = value;
        }
        public string StringColor
        {
            get => correspondingSpot.StringColor;
            set => correspondingSpot.StringColor = value;
        }
        public System.Drawing.Color? Color => correspondingSpot.Color;

        #endregion

        public void SetResult(float kon, float koff, float kD, float rmax, float chisq)
        {
        }

        public void SetResult(float kon, float koff, float kD, float kon2, float koff2, float kD2, float rmax, float chisq)
        {
        }

        /// <summary>
        /// Kon, Koff and KD match the first three parameters of both SetResult overloads, and the
        /// group with the 2 suffix matches kon2, koff2 and kD2 of the longer overload.
        /// </summary>
        public float Kon { get; private set; }
        public float Koff { get; private set; }
        public float KD { get; private set; }
        public float PKon { get; }
        public float PKoff { get; }
        public float PKD { get; }

        public float Kon2 { get; private set; }
        public float Koff2 { get; private set; }
        public float KD2 { get; private set; }
        public float PKon2 { get; }
        public float PKoff2 { get; }
        public float PKD2 { get; }

        public float RMax { get; private set; }
        public float ChiSq { get; private set; }
    }
}
