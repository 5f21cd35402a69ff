/*
 * Watches estimate folders and turns bursts of LIN, VEH, AD1 and ENV file events into one callback
 * per estimate. File events are collapsed into a pending map keyed by the group's base path, and
 * each event refreshes that group's timestamp. A one-second timer takes groups that have been
 * quiet longer than the debounce delay and evaluates each one on the thread pool. A group with no
 * LIN file, or with a locked or empty file, is put back in the map until it has used up its
 * retries. A ready group raises OnFileGroupReadyAsync with the LIN path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace InventoryService.Services;

public class RealtimeFolderMonitor : IDisposable
{
    private readonly ConcurrentBag<FileSystemWatcher> _watchers = new();
    /// <summary>
    /// Keys are a directory plus a base name with no extension, compared case-insensitively. Values
    /// hold the UTC time of the group's latest event.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _pendingFiles = new(StringComparer.OrdinalIgnoreCase);

    private readonly Timer _processTimer;
    private readonly TimeSpan _debounceDelay = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Receives the full path of the group's LIN file.
    /// </summary>
    public event Func<string, Task>? OnFileGroupReadyAsync;

    public RealtimeFolderMonitor(IEnumerable<string> folders)
    {

        foreach (var folder in folders)
        {
            // A folder that does not exist gets no watcher and no log entry.
            if (Directory.Exists(folder))
            {
                var watcher = new FileSystemWatcher(folder)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    EnableRaisingEvents = true
                };

                watcher.Changed += OnFileEvent;
                watcher.Created += OnFileEvent;
                // Created, Changed and Renamed all go to one handler, and deletions are not
                // watched.
                watcher.Renamed += OnFileEvent;

                _watchers.Add(watcher);
                AppLogger.Info($"Realtime monitor attached to folder: {folder}");
            }
        }

        // The first tick comes after one second and then every second, for the monitor's lifetime.
        _processTimer = new Timer(ProcessPendingFiles, null, 1000, 1000);
    }

    private void OnFileEvent(object sender, FileSystemEventArgs e)
    {
        if (e.Name == null) return;
        string ext = Path.GetExtension(e.Name).ToLower();
        // The extension is lower-cased first, so ".LIN" and ".lin" are both accepted.
        if (ext != ".env" && ext != ".lin" && ext != ".veh" && ext != ".ad1") return;

        string dir = Path.GetDirectoryName(e.FullPath) ?? "";
        string prefix = Path.GetFileNameWithoutExtension(e.Name);
        // A trailing V, A or B is stripped so that for example "EST1V.VEH" and "EST1.LIN" share
        // one group key. A one-character name, and a LIN name, which is the estimate name itself,
        // are kept as they are.
        if (prefix.Length > 1 && ext != ".lin")
        {
            string last = prefix[^1..].ToUpper();
            if (last == "V" || last == "A" || last == "B")
            {
                prefix = prefix[..^1];
            }
        }
        string basePath = Path.Combine(dir, prefix);

        // Every new event for the same group moves its time forward, so a steady stream of writes
        // keeps postponing processing.
        _pendingFiles.AddOrUpdate(basePath, DateTime.UtcNow, (_, _) => DateTime.UtcNow);
    }

    private const int MaxRetries = 10;
    /// <summary>
    /// Counts live across re-queues and are cleared only on success or when a group is dropped, so
    /// a group gets at most 11 evaluations before it is dropped.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _retryCounts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Runs on timer threads at the same time as watcher events. Because TryRemove succeeds only
    /// once per key, each pending group is dispatched once even if ticks overlap.
    /// </summary>
    private void ProcessPendingFiles(object? state)
    {
        var now = DateTime.UtcNow;
        var toProcess = new List<string>();

        foreach (var kvp in _pendingFiles)
        {
            // The comparison is strictly greater, and with a one-second tick a group fires roughly
            // 5 to 6 seconds after its last event.
            if (now - kvp.Value > _debounceDelay)
            {
                toProcess.Add(kvp.Key);
            }
        }

        foreach (var basePath in toProcess)
        {
            if (_pendingFiles.TryRemove(basePath, out _))
            {
                // Dispatch processing in background
                _ = Task.Run(() => EvaluateAndProcessFileGroup(basePath));
            }
        }
    }

    private async Task EvaluateAndProcessFileGroup(string basePath)
    {
        string dir = Path.GetDirectoryName(basePath) ?? "";
        string prefix = Path.GetFileName(basePath);

        string[] files;
        // A listing that fails finds no LIN file, so the group is retried like one still missing it.
        try { files = Directory.GetFiles(dir); }
        catch { files = Array.Empty<string>(); }

        string? linFile = Array.Find(files, f =>
            Path.GetFileNameWithoutExtension(f).Equals(prefix, StringComparison.OrdinalIgnoreCase) &&
            Path.GetExtension(f).Equals(".lin", StringComparison.OrdinalIgnoreCase));

        // Retry counting for when LIN is missing or file is locked
        int retries = _retryCounts.GetValueOrDefault(basePath, 0);

        if (string.IsNullOrEmpty(linFile))
        {
            if (retries < MaxRetries)
            {
                _retryCounts[basePath] = retries + 1;
                // The group is re-queued with the current time, so every retry waits another full
                // debounce. TryAdd keeps a newer event's timestamp if one arrived meanwhile.
                _pendingFiles.TryAdd(basePath, DateTime.UtcNow);
            }
            else
            {
                _retryCounts.TryRemove(basePath, out _);
                AppLogger.Info($"[Realtime] Group {prefix} dropped after {MaxRetries} retries. Missing .LIN file.");
            }
            return;
        }

        // These are prefix matches, so "EST1V.VEH" is found for the group "EST1". Array.Find takes
        // the first match in listing order.
        string? envFile = Array.Find(files, f => Path.GetExtension(f).Equals(".env", StringComparison.OrdinalIgnoreCase) && Path.GetFileNameWithoutExtension(f).StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        string? vehFile = Array.Find(files, f => Path.GetExtension(f).Equals(".veh", StringComparison.OrdinalIgnoreCase) && Path.GetFileNameWithoutExtension(f).StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        string? ad1File = Array.Find(files, f => Path.GetExtension(f).Equals(".ad1", StringComparison.OrdinalIgnoreCase) && Path.GetFileNameWithoutExtension(f).StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

        AppLogger.Info($"[Realtime] Group {prefix} processing. (LIN: {Path.GetFileName(linFile)}, ENV: {Path.GetFileName(envFile ?? "")}, VEH: {Path.GetFileName(vehFile ?? "")}, AD1: {Path.GetFileName(ad1File ?? "")})");

        bool linReady = IsFileReady(linFile);
        // VEH and AD1 are optional; they only hold the group back when they exist and cannot be
        // opened.
        bool vehReady = string.IsNullOrEmpty(vehFile) || IsFileReady(vehFile);
        bool ad1Ready = string.IsNullOrEmpty(ad1File) || IsFileReady(ad1File);

        if (!linReady || !vehReady || !ad1Ready)
        {
            if (retries < MaxRetries)
            {
                _retryCounts[basePath] = retries + 1;
                _pendingFiles.TryAdd(basePath, DateTime.UtcNow);
            }
            else
            {
                _retryCounts.TryRemove(basePath, out _);
                AppLogger.Info($"[Realtime] Group {prefix} dropped after {MaxRetries} retries (file locked).");
            }
            return;
        }

        // The count is cleared before the callback, so a later event for the same estimate starts
        // again with no retries used.
        _retryCounts.TryRemove(basePath, out _);

        if (OnFileGroupReadyAsync != null)
        {
            try
            {
                await OnFileGroupReadyAsync(linFile);
            }
            catch (Exception ex)
            {
                // A failed callback is logged but not re-queued, so that upload is not tried again
                // until new file events arrive.
                AppLogger.Error($"Realtime upload failed for {linFile}", ex);
            }
        }
    }

    /// <summary>
    /// An exclusive open fails while another process holds the file, and a zero-length file also
    /// counts as not ready.
    /// </summary>
    private bool IsFileReady(string filePath)
    {
        try
        {
            using var fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None);
            return fs.Length > 0;
        }
        catch (IOException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        _processTimer?.Dispose();
        foreach (var watcher in _watchers)
        {
            watcher.Dispose();
        }
    }
}
