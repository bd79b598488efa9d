// Stand-in for MaterialDesignThemes (MaterialDesignThemes.Wpf.DialogHost), written from this repo's callers.
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public static class DialogHost
    {
        /// <summary>
        /// Closes the window that holds the command's source (the XAML here passes no parameter).
        /// Every Window handles it; a window already closed, for example by a Click handler on the
        /// same button that ran first, is left alone.
        /// </summary>
        public static readonly RoutedCommand CloseDialogCommand = new(nameof(CloseDialogCommand), typeof(DialogHost));

        static DialogHost()
        {
            CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(CloseDialogCommand, OnCloseDialog, OnCanCloseDialog));
        }

        private static void OnCloseDialog(object sender, ExecutedRoutedEventArgs e)
        {
            if (sender is Window window && window.IsVisible)
                window.Close();
            e.Handled = true;
        }

        private static void OnCanCloseDialog(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = sender is Window;
            e.Handled = true;
        }
    }
}
