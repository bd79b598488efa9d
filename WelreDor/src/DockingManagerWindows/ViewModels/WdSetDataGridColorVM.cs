/*
 * Backs a dialog that sets the maximum of the data grid's colour scale: the value is edited as
 * text, checked on save, and handed on through the UpdateCellColor event before the window closes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Windows;
using System.Windows.Input;

namespace WelreDor.DockingManagerWindows.ViewModels
{
    public class WdSetDataGridColorVM: ObservableObject
    {
        private WdSetDataGridColor window;

        public string MaxValue
        {
            get { return this._maxValue; }
            set
            {
                this._maxValue = value;
                this.OnPropertyChanged("MaxValue");
            }
        }
        private string _maxValue = "1";

        private ICommand _saveCmd;

        public WdSetDataGridColorVM(WdSetDataGridColor _window, double max)
        {
            window = _window;
            MaxValue = max.ToString();
        }

        public ICommand SaveCmd
        {
            get
            {
                return _saveCmd ?? (_saveCmd = new RelayCommand(() =>
                {
                    // A failed check clears the field and leaves the window open, so a new value
                    // must be entered.
                    if(Validated() == false)
                    {
                        MaxValue = "";
                        return;
                    }
                    UpdateCellColor(this, new ColorEventArgs(Convert.ToDouble(MaxValue)));
                    window.Close();
                }));
            }
        }

        private bool Validated() 
        {
            // Rejects empty text, text that does not parse as a number in the current culture, and
            // values at or below zero; for example "0.5" passes while "0" and "abc" fail.
            if (string.IsNullOrEmpty(MaxValue) || !double.TryParse(MaxValue, out var max) || max <= 0)
            {
                return false;
            }
            else 
            {
                return true;
            }
        }

        public event EventHandler<ColorEventArgs> UpdateCellColor;
    }

    public class ColorEventArgs : EventArgs
    {
        public double Max { get; set; }

        public ColorEventArgs(double max)
        {
            this.Max = max;
        }
    }
}
