using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Threading;
using TorrentClient;

namespace ModelDownloader.ViewModels;

/// <summary>
/// What to do at startup with a model file found on disk
/// </summary>
enum ePendingAction : byte
{
    /// <summary>
    /// Full size: hash it
    /// </summary>
    Verify,
    /// <summary>
    /// Shorter: resume its download
    /// </summary>
    Download
}

/// <summary>
/// A model file found on disk, and what to do with it
/// </summary>
sealed record PendingAction(ModelItem item, ePendingAction action, string path);

/// <summary>
/// Finds the models on disk and checks them against the catalog's hashes
/// </summary>
sealed class ModelsList
{
    const int bufferSize = 1024 * 1024;

    readonly Dispatcher dispatcher;
    readonly iLogWriter logWriter;

    public ModelsList(Dispatcher dispatcher, iLogWriter logWriter)
    {
        this.dispatcher = dispatcher;
        this.logWriter = logWriter;
    }

    /// <summary>
    /// Null when no model file is there, else an action for each file found
    /// </summary>
    public List<PendingAction>? findLocal(ModelItem[] models, string localModels)
    {
        List<PendingAction> actions = new();
        foreach (ModelItem mi in models)
        {
            FileInfo file = new(Path.Combine(localModels, mi.source.id + ".cgml"));
            if (file.Exists)
                actions.Add(new(mi, file.Length < mi.source.bytes ? ePendingAction.Download : ePendingAction.Verify, file.FullName));
        }
        return actions.Count > 0 ? actions : null;
    }

    /// <summary>
    /// Bytes to hash for the Verify actions
    /// </summary>
    public long pendingVerification(List<PendingAction> actions) =>
        actions.Where(pa => pa.action == ePendingAction.Verify).Sum(pa => pa.item.source.bytes);

    /// <summary>
    /// Hash the files of the Verify actions on the thread pool, reporting 0..1 over all of them
    /// </summary>
    public Task verifyLocal(List<PendingAction> actions, long totalBytes, Action<double> progress)
    {
        return Task.Run(() =>
        {
            long done = 0;
            foreach (PendingAction pa in actions.Where(pa => pa.action == ePendingAction.Verify))
            {
                long bytes = pa.item.source.bytes;
                if (!verifyLocal(pa.item, pa.path, v => progress((done + v * bytes) / totalBytes)))
                    Logger.warning(logWriter, "The local model {0} failed the integrity check", pa.item.source.id);
                done += bytes;
            }
        });
    }

    /// <summary>
    /// Hash one model file, reporting 0..1; a match sets Verified, a mismatch leaves the model not downloaded
    /// </summary>
    public bool verifyLocal(ModelItem item, string path, Action<double>? progress)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using (FileStream file = File.OpenRead(path))
        {
            byte[] buffer = new byte[bufferSize];
            long hashed = 0;
            int read;
            while ((read = file.Read(buffer)) > 0)
            {
                hash.AppendData(buffer, 0, read);
                hashed += read;
                progress?.Invoke((double)hashed / file.Length);
            }
        }

        bool matched = hash.GetHashAndReset().AsSpan().SequenceEqual(item.source.sha256);
        item.setStatus(dispatcher, matched ? eModelStatus.Verified : eModelStatus.NotDownloaded, null);
        return matched;
    }
}
