/*
 * Backs the kinetics settings dialog with three threshold values bound to text boxes, two
 * visibilities that choose which field group shows, and an OK command. The constructor keeps the
 * window so the command can set its DialogResult. The step string picks the group once, at
 * creation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Windows;
using System.Windows.Input;

namespace WelreDor
{
    public class KineticsSettingsViewModel : ObservableObject
    {
        public KineticsSettings? view = null;
        /// <summary>
        /// Starting values the dialog shows; each setter below notifies so that bound text boxes
        /// update.
        /// </summary>
        private float _signalNoiseRatio = 3;
        private float _minimalDissosiation = -.5f;
        private float _minimalRegeneration = .5f;
        private Visibility _stepThreeVisibility;
        private Visibility _stepFourVisibility;
        public float SignalNoiseRatio
        {
            get { return _signalNoiseRatio; }
            set { _signalNoiseRatio = value; OnPropertyChanged(nameof(SignalNoiseRatio)); }
        }
        public float MinimalDissosiation
        {
            get { return _minimalDissosiation; }
            set { _minimalDissosiation = value; OnPropertyChanged(nameof(MinimalDissosiation)); }
        }
        public float MinimalRegeneration
        {
            get { return _minimalRegeneration; }
            set { _minimalRegeneration = value; OnPropertyChanged(nameof(MinimalRegeneration)); }
        }


        public Visibility StepThreeVisibility
        {
            get { return _stepThreeVisibility; }
            set { _stepThreeVisibility = value; OnPropertyChanged(nameof(StepThreeVisibility)); }
        }

        public Visibility StepFourVisibility
        {
            get { return _stepFourVisibility; }
            set { _stepFourVisibility = value; OnPropertyChanged(nameof(StepFourVisibility)); }
        }
        public KineticsSettingsViewModel(string step, KineticsSettings view)
        {
            this.view = view;
            Init(step);
        }

        private ICommand? _submitCmd;
        public ICommand SubmitCmd
        {
            get
            {
                // The command is created on first read and reused after that.
                return _submitCmd ?? (_submitCmd = new RelayCommand(() =>
                {
                    try
                    {
                        // Setting DialogResult closes a window opened with ShowDialog. On a window
                        // not shown that way WPF throws, the exception is swallowed, and the
                        // window stays open.
                        if (view != null)
                            view.DialogResult = true;
                    }
                    catch (Exception) { }

                }));
            }
        }

        private void Init(string? step)
        {
            // Only the exact string "three" shows the signal/noise field; null or any other value
            // shows the dissociation and regeneration fields. Hidden keeps the other group's space
            // in the shared grid cell, so the window sizes to the larger group.
            if (step == "three")
            {
                StepThreeVisibility = Visibility.Visible;
                StepFourVisibility = Visibility.Hidden;
            }
            else
            {
                StepThreeVisibility = Visibility.Hidden;
                StepFourVisibility = Visibility.Visible;
            }
        }

    }
}
