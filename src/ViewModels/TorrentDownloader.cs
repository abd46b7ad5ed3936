using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using TorrentClient;

namespace ModelDownloader.ViewModels;

/// <summary>
/// An implementation of the iDownloaderCallbacks interface based on TorrentClient
/// </summary>
public sealed class TorrentDownloader : iDownloaderCallbacks
{
    /// <summary>
    /// The maximum rate we are allowed to use for downloading
    /// </summary>
    const int maximumDownloadRate = 16 * 1024 * 1024;


    /// <summary>
    /// The maximum rate we are allowed to use for uploading
    /// </summary>
    const int maximumUploadRate = 4 * 1024 * 1024;



    /// <summary>
    /// Dispatcher for posting actions back to the UI thread
    /// </summary>
    internal readonly Dispatcher dispatcher;


    /// <summary>
    /// Where the calls back to the main UI go
    /// </summary>
    readonly iDownloaderEvents downloaderEvents;


    /// <summary>
    /// Where logfile items are written
    /// </summary>
    readonly iLogWriter logWriter;


    /// <summary>
    /// Root of the client object tree
    /// </summary>
    iTorrentClient? client;
    /// <summary>
    /// Guards client, clientFactory and tcsShutdown.
    /// </summary>
    readonly object syncRoot = new();


    /// <summary>
    /// Path to where we keep our local data
    /// </summary>
    readonly string localData;


    /// <summary>
    /// True only after createClient publishes the client and until shutdownComplete disposes it;
    /// false while creation is in progress.
    /// </summary>
    public bool initialised => client != null;


    /// <summary>
    /// How to shutdown
    /// </summary>
    TaskCompletionSource<bool>? tcsShutdown;


    /// <summary>
    /// Constructor
    /// </summary>
    internal TorrentDownloader(Dispatcher dispatcher, string localData, iDownloaderEvents downloaderEvents, iLogWriter logWriter)
    {
        this.dispatcher = dispatcher;
        this.downloaderEvents = downloaderEvents;
        this.logWriter = logWriter;
        this.localData = localData;
    }


    /// <summary>
    /// The creation in flight, non-null only while createClient runs, so concurrent callers share a
    /// single creation.
    /// </summary>
    Task<iTorrentClient>? clientFactory;


    /// <summary>
    /// Allow multiple threads to wait for client initialisation
    /// </summary>
    Task<iTorrentClient> ensureClient()
    {
        lock (syncRoot)
        {
            if (client != null)
                return Task.FromResult(client);
            if (clientFactory != null)
                return clientFactory;
            // createClient must take syncRoot before clearing this field, so it cannot clear it
            // before this assignment finishes.
            clientFactory = Task.Run(createClient);
            return clientFactory;
        }
    }


    /// <summary>
    /// Factory to create our client instance
    /// </summary>
    iTorrentClient createClient()
    {
        try
        {
            BandwidthLimits limits;

            if (!App.unlimitedBandwidth)
                limits = new BandwidthLimits { maxDownload = maximumDownloadRate, maxUpload = maximumUploadRate };
            else
                limits = new();

            iTorrentClient client;
            // The factory is disposed as soon as the client exists; the client outlives it.
            using (var factory = Library.createFactory())
                client = factory.create(limits, downloaderEvents.localModels, localData, this);

            lock (syncRoot)
            {
                this.client = client;
                clientFactory = null;
            }

            return client;
        }
        catch
        {
            // Clearing the failed task makes the next ensureClient retry; callers already awaiting
            // it still see the exception.
            lock (syncRoot)
                clientFactory = null;
            throw;
        }
    }


    /// <summary>
    /// Start downloading a new model
    /// </summary>
    internal async Task start(ModelItem mi)
    {
        var cli = await ensureClient();

        cli.start(mi.clientItem, Models.torrent(mi.source));
    }


    /// <summary>
    /// Cancel downloading a model
    /// </summary>
    internal void cancel(ModelItem mi)
    {
        // Cancel never creates a client; without one there is nothing to cancel.
        iTorrentClient cli;
        lock (syncRoot)
        {
            if (client == null)
                return;
            cli = client;
        }
        cli.cancel(mi.clientItem);
    }


    /// <summary>
    /// Completes only when the client invokes the completion callback; a failing HRESULT surfaces
    /// as an exception here.
    /// </summary>
    internal async Task resume(ModelItem mi)
    {
        iTorrentClient cli = await ensureClient();

        TaskCompletionSource<bool> tcs = new();
        pfnCompletion pfn = hr =>
        {
            // Non-negative HRESULTs are success codes; negative ones become exceptions.
            if (hr >= 0)
                tcs.TrySetResult(true);
            else
                tcs.TrySetException(Marshal.GetExceptionForHR(hr)!);

            return 0;
        };

        // Disposed when the method exits, which is after the completion callback, so the torrent
        // stays valid for the whole resume.
        using var torrent = Models.torrent(mi.source);
        cli.resume(mi.clientItem, torrent, pfn);
        await tcs.Task;
        // Keeps the callback reachable until it has fired, so the GC cannot collect it while
        // native code may still call it.
        GC.KeepAlive(pfn);
    }


    /// <summary>
    /// Gracefully and asynchronously shut down (this process can take quite a long time, often more than 3 seconds)
    /// </summary>
    internal Task shutdown()
    {
        // Repeated calls share one task, and with no client there is nothing to stop. The task
        // completes only in shutdownComplete.
        lock (syncRoot)
        {
            if (tcsShutdown != null)
                return tcsShutdown.Task;

            if (client == null)
                return Task.CompletedTask;

            tcsShutdown = new();
            // The client is disposed and cleared in shutdownComplete, not here.
            client.shutdown();
            return tcsShutdown.Task;
        }
    }


    /// <summary>
    /// Callbacks from the torrent client, forwarded to the model items and the UI
    /// </summary>
    void iDownloaderCallbacks.startProgress(int id)
    {
        item(id).startProgress();
    }


    void iDownloaderCallbacks.endProgress(int id)
    {
        item(id).endProgress();
    }


    void iDownloaderCallbacks.updateProgress(int id, double d)
    {
        item(id).updateProgress(dispatcher, d);
    }


    eModelStatus iDownloaderCallbacks.getStatus(int id)
    {
        return item(id).status;
    }


    void iDownloaderCallbacks.setStatus(int id, eModelStatus status, string? statusString)
    {
        item(id).setStatus(dispatcher, status, statusString);
    }


    void iDownloaderCallbacks.updateStatus(eDownloaderStatus status)
    {
        downloaderEvents.updateStatus(status);
    }


    void iDownloaderCallbacks.updateStatusExtra(string? extra)
    {
        downloaderEvents.updateStatusExtra(extra);
    }


    void iDownloaderCallbacks.logMessage(eLogLevel level, string message)
    {
        logWriter.logMessage(level, message);
    }


    bool iDownloaderCallbacks.willLogMessageOfLevel(eLogLevel lvl)
    {
        return logWriter.willLogMessageOfLevel(lvl);
    }


    void iDownloaderCallbacks.modelDownloaded(int id, bool anyPending)
    {
        downloaderEvents.modelDownloaded(item(id), anyPending);
    }


    void iDownloaderCallbacks.downloadFailed(int id, bool anyPending)
    {
        downloaderEvents.downloadFailed(item(id), anyPending);
    }


    void iDownloaderCallbacks.unableToStart(int id, string message, bool anyPending)
    {
        downloaderEvents.unableToStart(item(id), message, anyPending);
    }


    /// <summary>
    /// iDownloaderCallbacks called when the client shutdown procedure completes
    /// </summary>
    void iDownloaderCallbacks.shutdownComplete()
    {
        // After this, initialised is false and a later ensureClient would create a fresh client.
        lock (syncRoot)
        {
            if (tcsShutdown != null)
                tcsShutdown.TrySetResult(true);
            // Cleared, so a shutdown of a later client starts its own.
            tcsShutdown = null;
            if (client != null)
            {
                client.Dispose();
                client = null;
            }
        }
    }


    /// <summary>
    /// The id is an index into DownloaderViewModel.models, so an out-of-range id throws there.
    /// </summary>
    ModelItem item(int id) => downloaderEvents.getItem(id);
}
