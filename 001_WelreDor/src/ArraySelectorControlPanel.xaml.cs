/*
 * Empty user control that only loads its markup, which holds a bare grid.
 */
using System.Windows;
using System.Windows.Controls;


namespace WelreDor
{
    public partial class ArraySelectorControlPanel : UserControl
    {
        

        public ArraySelectorControlPanel()
        {
            InitializeComponent();
        }
    }
}
