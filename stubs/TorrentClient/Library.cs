// Stand-in for the BitTorrent client library and its swarm. A torrent holds one line, the full path
// of a complete model file that stands in for the peers; the client copies that seed into the local
// models folder under the seed's file name.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TorrentClient;

/// <summary>
/// Entry point of the library
/// </summary>
public static class Library
{
    public static Factory createFactory() => new();
}

/// <summary>
/// Creates clients; the clients outlive it
/// </summary>
public sealed class Factory : IDisposable
{
    public iTorrentClient create(BandwidthLimits limits, string localModels, string localData, iDownloaderCallbacks callbacks) =>
        new Client(limits, localModels, callbacks);

    public void Dispose()
    { }
}

/// <summary>
/// Copies seeds on worker threads, one transfer per item
/// </summary>
sealed class Client : iTorrentClient
{
    /// <summary>
    /// Bytes copied between two progress reports
    /// </summary>
    const int chunkSize = 1024 * 1024;

    /// <summary>
    /// HRESULT_FROM_WIN32(ERROR_FILE_NOT_FOUND)
    /// </summary>
    const int E_FILENOTFOUND = unchecked((int)0x80070002);

    readonly BandwidthLimits limits;
    readonly string localModels;
    readonly iDownloaderCallbacks callbacks;

    /// <summary>
    /// The running transfers by item, also the lock for them
    /// </summary>
    readonly Dictionary<int, Transfer> transfers = new();

    sealed class Transfer
    {
        public readonly CancellationTokenSource cts = new();
        /// <summary>
        /// Stopped by shutdown, so the partial file stays for a later resume
        /// </summary>
        public bool keepFile;
        public Task task = Task.CompletedTask;
    }

    internal Client(BandwidthLimits limits, string localModels, iDownloaderCallbacks callbacks)
    {
        this.limits = limits;
        this.localModels = localModels;
        this.callbacks = callbacks;
    }

    public void start(int item, Stream torrent)
    {
        string seed = readSeed(torrent);
        if (!File.Exists(seed))
        {
            bool anyPending;
            lock (transfers)
                anyPending = transfers.Count > 0;
            callbacks.unableToStart(item, "No peer has the model: " + seed + " is not found", anyPending);
            return;
        }
        begin(item, seed, 0);
    }

    public void resume(int item, Stream torrent, pfnCompletion completion)
    {
        string seed = readSeed(torrent);
        if (!File.Exists(seed))
        {
            log(eLogLevel.Error, "Unable to resume, " + seed + " is not found");
            completion(E_FILENOTFOUND);
            return;
        }
        FileInfo partial = new(destination(seed));
        begin(item, seed, partial.Exists ? partial.Length : 0);
        completion(0);
    }

    public void cancel(int item)
    {
        lock (transfers)
        {
            if (transfers.TryGetValue(item, out Transfer? transfer))
                transfer.cts.Cancel();
        }
    }

    public void shutdown()
    {
        Task[] running = stopAll();
        Task.Run(async () =>
        {
            await Task.WhenAll(running);
            callbacks.shutdownComplete();
        });
    }

    public void Dispose() => stopAll();

    /// <summary>
    /// Stop every transfer, keeping the partial files
    /// </summary>
    Task[] stopAll()
    {
        lock (transfers)
        {
            foreach (Transfer transfer in transfers.Values)
            {
                transfer.keepFile = true;
                transfer.cts.Cancel();
            }
            return transfers.Values.Select(t => t.task).ToArray();
        }
    }

    static string readSeed(Stream torrent)
    {
        using StreamReader reader = new(torrent);
        return reader.ReadLine()?.Trim() ?? string.Empty;
    }

    string destination(string seed) => Path.Combine(localModels, Path.GetFileName(seed));

    void log(eLogLevel level, string message)
    {
        if (callbacks.willLogMessageOfLevel(level))
            callbacks.logMessage(level, message);
    }

    void begin(int item, string seed, long offset)
    {
        Transfer transfer = new();
        lock (transfers)
        {
            transfers[item] = transfer;
            transfer.task = Task.Run(() => run(item, seed, offset, transfer));
        }
    }

    /// <summary>
    /// Worker thread of one transfer, from the first report to the last
    /// </summary>
    void run(int item, string seed, long offset, Transfer transfer)
    {
        string path = destination(seed);
        log(eLogLevel.Info, $"Downloading {seed} to {path} from byte {offset}");
        callbacks.setStatus(item, eModelStatus.Downloading, null);
        callbacks.startProgress(item);
        callbacks.updateStatus(eDownloaderStatus.Downloading);

        string? failure = null;
        try
        {
            copy(item, seed, path, offset, transfer.cts.Token);
        }
        catch (OperationCanceledException)
        { }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            failure = ex.Message;
        }

        bool anyPending;
        lock (transfers)
        {
            transfers.Remove(item);
            anyPending = transfers.Count > 0;
        }

        if (transfer.cts.IsCancellationRequested)
        {
            if (transfer.keepFile)
                return;
            File.Delete(path);
            callbacks.endProgress(item);
            callbacks.setStatus(item, eModelStatus.NotDownloaded, null);
            callbacks.updateStatus(anyPending ? eDownloaderStatus.Downloading : eDownloaderStatus.Idle);
            if (!anyPending)
                callbacks.updateStatusExtra(null);
            return;
        }

        callbacks.endProgress(item);
        if (failure != null)
        {
            log(eLogLevel.Error, $"Download of {seed} failed: {failure}");
            callbacks.setStatus(item, eModelStatus.NotDownloaded, failure);
            callbacks.downloadFailed(item, anyPending);
            return;
        }
        log(eLogLevel.Info, $"Downloaded {path}");
        callbacks.modelDownloaded(item, anyPending);
    }

    /// <summary>
    /// Copy the seed from the offset in chunks, no faster than the download limit
    /// </summary>
    void copy(int item, string seed, string path, long offset, CancellationToken token)
    {
        using FileStream source = File.OpenRead(seed);
        using FileStream output = new(path, FileMode.OpenOrCreate, FileAccess.Write);
        output.SetLength(offset);
        source.Position = output.Position = offset;

        byte[] buffer = new byte[chunkSize];
        Stopwatch clock = Stopwatch.StartNew();
        long copied = 0;
        int read;
        while ((read = source.Read(buffer)) > 0)
        {
            token.ThrowIfCancellationRequested();
            output.Write(buffer, 0, read);
            copied += read;

            if (limits.maxDownload > 0)
            {
                TimeSpan ahead = TimeSpan.FromSeconds((double)copied / limits.maxDownload) - clock.Elapsed;
                if (ahead > TimeSpan.Zero)
                    token.WaitHandle.WaitOne(ahead);
            }

            callbacks.updateProgress(item, (double)output.Position / source.Length);
            double rate = copied / Math.Max(clock.Elapsed.TotalSeconds, 0.001);
            callbacks.updateStatusExtra($"{rate / (1024 * 1024):0.0} MB/s");
        }
        token.ThrowIfCancellationRequested();
    }
}
