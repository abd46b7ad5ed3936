/*
 * Creates the main window with a view model: a parameterless one in design mode or when starting
 * fails, otherwise one built with this window. It may then open at the mouse pointer, and a row's
 * button runs that row's ModelItem action.
 */
using System;
using System.Windows;
using ModelDownloader.Tray;
using ModelDownloader.ViewModels;

namespace ModelDownloader.Views;

/// <summary>
/// The downloader's only window, bound to a <see cref="DownloaderViewModel"/>
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        if (App.inDesignMode)
            DataContext = new DownloaderViewModel();
        else
        {
            try
            {
                DataContext = new DownloaderViewModel(this, out _);
            }
            catch (Exception ex)
            {
                // The window still opens after an error, with a parameterless view model as its
                // data context.
                MessageBox.Show(ex.Message, "Unable to start the downloader", MessageBoxButton.OK, MessageBoxImage.Error);
                DataContext = new DownloaderViewModel();
            }
        }

        if (App.mousePointer && WinApi.getCursorPos() is PointInt pt)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = pt.x;
            Top = pt.y;
        }
    }

    /// <summary>
    /// The button of a model's row
    /// </summary>
    void action_Click(object sender, RoutedEventArgs e)
    {
        ((ModelItem)((FrameworkElement)sender).DataContext).action();
    }
}
