using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using TorrentClient;

namespace ModelDownloader.ViewModels;

/// <summary>
/// One model of the list, bound to its row
/// </summary>
public sealed class ModelItem : PropertyChangedBase
{
    readonly DownloaderViewModel owner;

    public ModelSource source { get; }

    /// <summary>
    /// The number the client calls back with, the index in <see cref="DownloaderViewModel.models"/>
    /// </summary>
    public int clientItem { get; }

    public eModelStatus status { get; private set; }

    /// <summary>
    /// The client's description of the status, when it gave one
    /// </summary>
    string? statusString;

    public string statusText => statusString ?? status.ToString();

    public string sizeText => $"{source.bytes / (1024.0 * 1024.0):N0} MB";

    /// <summary>
    /// Properties of the row's progress bar
    /// </summary>
    public double progressValue { get; private set; }
    public Visibility visProgress { get; private set; } = Visibility.Collapsed;

    /// <summary>
    /// The row's button downloads, or cancels while downloading; a verified model has none
    /// </summary>
    public string actionText => status == eModelStatus.Downloading ? "Cancel" : "Download";
    public bool canAct => status != eModelStatus.Verified;

    public ModelItem(DownloaderViewModel owner, ModelSource source, int index)
    {
        this.owner = owner;
        this.source = source;
        clientItem = index;
    }

    /// <summary>
    /// Called from worker threads
    /// </summary>
    internal void startProgress()
    {
        progressValue = 0;
        visProgress = Visibility.Visible;
        notifyAll(owner.dispatcher);
    }

    internal void endProgress()
    {
        visProgress = Visibility.Collapsed;
        notifyAll(owner.dispatcher);
    }

    static readonly PropertyChangedEventArgs pceaProgress = new(nameof(progressValue));

    internal void updateProgress(Dispatcher dispatcher, double value)
    {
        progressValue = value;
        notify(dispatcher, pceaProgress);
    }

    internal void setStatus(Dispatcher dispatcher, eModelStatus status, string? statusString)
    {
        this.status = status;
        this.statusString = statusString;
        notifyAll(dispatcher);
    }

    /// <summary>
    /// The row's button was clicked
    /// </summary>
    internal async void action()
    {
        if (status == eModelStatus.Downloading)
        {
            if (owner.confirmCancel(this))
                owner.downloader.cancel(this);
            return;
        }

        try
        {
            await owner.downloader.start(this);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Unable to download", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
