using TorrentClient;

namespace ModelDownloader.ViewModels;

/// <summary>
/// What the TorrentDownloader tells the UI, called on an arbitrary thread
/// </summary>
interface iDownloaderEvents
{
    /// <summary>
    /// The model of the client's item number
    /// </summary>
    ModelItem getItem(int index);

    /// <summary>
    /// Where the models are downloaded
    /// </summary>
    string localModels { get; }

    void modelDownloaded(ModelItem item, bool anyPending);

    void downloadFailed(ModelItem item, bool anyPending);

    /// <summary>
    /// Called on the thread that started the download
    /// </summary>
    void unableToStart(ModelItem item, string why, bool anyPending);

    void updateStatus(eDownloaderStatus status);

    void updateStatusExtra(string? extra);
}
