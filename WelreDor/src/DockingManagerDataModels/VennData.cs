/*
 * Holds observable counts and labels for a three-way overlap display. Each generated property
 * raises change notifications, so bound views update as the counts are set. The three strings
 * start empty and the visibility starts hidden.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;

namespace WelreDor.DockingManagerDataModels
{
    public partial class VennData : ObservableObject
    {
        [ObservableProperty]
        private int only0;

        [ObservableProperty]
        private int only1;

        [ObservableProperty]
        private int only2;

        [ObservableProperty]
        private int except0;

        [ObservableProperty]
        private int except1;

        [ObservableProperty]
        private int except2;

        [ObservableProperty]
        private int vennAllThree;

        /// <summary>
        /// Starts Hidden, so whatever binds to it stays invisible until it is set otherwise.
        /// </summary>
        [ObservableProperty]
        private Visibility zeroStVisibility = Visibility.Hidden;

        [ObservableProperty]
        private string str0 = "";

        [ObservableProperty]
        private string str1 = "";

        [ObservableProperty]
        private string str2 = "";

    }
}
