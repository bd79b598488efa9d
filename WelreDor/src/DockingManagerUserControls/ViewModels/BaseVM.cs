/*
 * Declares a member-less marker attribute allowed only on fields and properties, and an
 * event-argument type that carries one boolean set at construction.
 */
using System;
using WeltaDor;
using System.Windows;

namespace WelreDor.DockingManagerUserControls.ViewModels
{
    /// <summary>
    ///  This custom attribute will mark a prop as calling a plot refresh when it is changed to true in the XAML UI.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class RefreshPlotAttribute : Attribute
    {
    }
    /// <summary>
    /// event args for refreshing visibility of panels when flags are flipped
    /// </summary>
    public class BoolEventArgs : EventArgs
    {
        /// <summary>
        /// The setter is public, so a handler can change the flag after the arguments are created.
        /// </summary>
        public bool Flag { get; set; }
        public BoolEventArgs(bool flag)
        {
            Flag = flag;
        }
    }
}
