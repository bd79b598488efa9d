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
        /// Closes an open DialogHost's dialog; this repo opens none, and outside one the command
        /// closes no window. Every Window handles it as executable and does nothing, so a button
        /// bound to it stays enabled and its Click handlers decide whether the window closes.
        /// </summary>
        public static readonly RoutedCommand CloseDialogCommand = new(nameof(CloseDialogCommand), typeof(DialogHost));

        static DialogHost()
        {
            CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(CloseDialogCommand, OnCloseDialog, OnCanCloseDialog));
        }

        private static void OnCloseDialog(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
        }

        private static void OnCanCloseDialog(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = sender is Window;
            e.Handled = true;
        }
    }
}
