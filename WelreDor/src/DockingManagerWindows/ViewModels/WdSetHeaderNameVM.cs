/*
 * Backs a dialog that edits a column header name, prefilled by the constructor; saving closes it
 * with a true result while the edited text stays in HeaderName.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelreDor.DockingManagerWindows.ViewModels
{
    public partial class WdSetHeaderNameVM : ObservableObject
    {
        private WdSetHeaderName window;

        [ObservableProperty]
        private string headerName;

        public WdSetHeaderNameVM(WdSetHeaderName wd, string name)
        {
            window = wd;
            HeaderName = name;
        }

        [RelayCommand]
        private void Save() 
        {
            window.DialogResult = true;
        }
    }
}
