// Stand-in for the BitTorrent client library and its swarm: the types the downloader calls.
using System;
using System.IO;

namespace TorrentClient;

/// <summary>
/// What the client is doing as a whole
/// </summary>
public enum eDownloaderStatus : byte
{
    Idle,
    VerifyingLocal,
    Downloading
}

/// <summary>
/// State of one model
/// </summary>
public enum eModelStatus : byte
{
    /// <summary>
    /// Not on disk, or not complete and verified; every model starts here
    /// </summary>
    NotDownloaded,
    Downloading,
    Verified
}

/// <summary>
/// Severity of a log message
/// </summary>
public enum eLogLevel : byte
{
    Error,
    Warning,
    Info
}

/// <summary>
/// Transfer rates in bytes a second, 0 for no limit
/// </summary>
public struct BandwidthLimits
{
    public int maxDownload, maxUpload;
}

/// <summary>
/// Called once an asynchronous operation has run or failed, with its HRESULT
/// </summary>
public delegate int pfnCompletion(int hr);

/// <summary>
/// Callbacks from the client to its host, called on the client's worker threads unless stated
/// </summary>
public interface iDownloaderCallbacks
{
    void startProgress(int id);
    void endProgress(int id);
    void updateProgress(int id, double d);
    eModelStatus getStatus(int id);
    void setStatus(int id, eModelStatus status, string? statusString);
    void updateStatus(eDownloaderStatus status);
    void updateStatusExtra(string? extra);
    void logMessage(eLogLevel level, string message);
    bool willLogMessageOfLevel(eLogLevel lvl);
    void modelDownloaded(int id, bool anyPending);
    void downloadFailed(int id, bool anyPending);
    /// <summary>
    /// Called inside <see cref="iTorrentClient.start"/>, on the caller's thread
    /// </summary>
    void unableToStart(int id, string message, bool anyPending);
    /// <summary>
    /// Called from a worker thread once <see cref="iTorrentClient.shutdown"/> has stopped every transfer
    /// </summary>
    void shutdownComplete();
}

/// <summary>
/// The client, which transfers models identified by the host's item numbers
/// </summary>
public interface iTorrentClient : IDisposable
{
    /// <summary>
    /// Download the model of the torrent from its first byte; the client disposes the stream
    /// </summary>
    void start(int item, Stream torrent);
    /// <summary>
    /// Stop downloading the model and delete its partial file
    /// </summary>
    void cancel(int item);
    /// <summary>
    /// Continue downloading the model from its partial file
    /// </summary>
    void resume(int item, Stream torrent, pfnCompletion completion);
    /// <summary>
    /// Stop every transfer, keeping partial files, then call <see cref="iDownloaderCallbacks.shutdownComplete"/>
    /// </summary>
    void shutdown();
}
