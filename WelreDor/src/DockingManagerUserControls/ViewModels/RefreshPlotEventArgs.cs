/*
 * Event arguments built from a spot list, with per-spot result tuples that can be attached after
 * construction.
 */
using System;
using System.Collections.Generic;
using WeltaDor;

namespace WelreDor.DockingManagerUserControls.ViewModels
{
    public class RefreshPlotEventArgs : EventArgs
    {
        public IEnumerable<SampleSpotDisplayModel> Spots { get; set; }

        /// <summary>
        /// The constructor never sets this field, so it stays null until the sender assigns it.
        /// </summary>
        public IEnumerable<(SampleSpotDisplayModel spot, SampleSpotKineticsBase kinetics, SPRiExperimentDataModel data, IEnumerable<SampleFlowPhase> flowPhases)> Results;

        public RefreshPlotEventArgs(IEnumerable<SampleSpotDisplayModel> _spots)
        {
            Spots = _spots;
        }
    }
}
