/*
 * Collects lines logged through ILogger, formats them on the caller's thread, and passes them
 * through a bounded queue to one background thread that appends them to a per-day, per-instance
 * file. Construction picks a writable directory, takes an exclusive lock file to claim the
 * instance name, prunes old files and starts the writer thread. The writer reopens its file when
 * an entry's date changes or the file has disappeared, and prunes again at that point. Flush and
 * Critical lines wait on events that the writer sets after it handles each entry. After Shutdown
 * completes adding, Append writes directly to the file under a lock.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace SyleMex_webservice.Common;

/// <summary>
/// Writes everything logged through <see cref="ILoggerFactory"/> to
/// <c>log-&lt;instance&gt;-yyyy-MM-dd.txt</c> in the log directory.
///
/// <list type="bullet">
///   <item>プロセスはインスタンス名をロックファイル
///         （<c>log-&lt;instance&gt;.lock</c>）で所有しており、
///         これを開けなかったとき（同じインスタンス名のプロセスが既に書いている）
///         は<c>-&lt;pid&gt;</c>付きの自分のファイルに回す。</item>
///   <item>書き込みは専用のスレッドがキュー経由で行う。キューが満杯で捨てた行の数は
///         次に書く行の前に警告として残す。</item>
///   <item>ロガーが壊れると本番処理まで道連れになるので、呼び出し側には
///         例外を出さない。</item>
/// </list>
/// </summary>
[ProviderAlias("File")]
public sealed class DailyFileLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// A null Text marks a Flush marker that writes nothing. When Written is present, it is set
    /// after the entry is handled, whether or not the write succeeded. DroppedBefore holds the
    /// number of lines lost to a full queue before this one.
    /// </summary>
    private sealed record Entry(DateTime Time, string? Text,
                                ManualResetEventSlim? Written, int DroppedBefore);

    /// <summary>
    /// Once 20000 entries are waiting, Append drops lines instead of blocking the caller.
    /// </summary>
    private const int QueueCapacity = 20000;
    private static readonly TimeSpan PathCheckPeriod = TimeSpan.FromSeconds(5);

    private readonly string _logDirectory;
    private readonly string _instance;
    private readonly int _retainDays;
    private readonly BlockingCollection<Entry> _queue = new(QueueCapacity);
    /// <summary>
    /// Serializes the WriteSynchronously callers in this process after the writer thread has
    /// stopped.
    /// </summary>
    private readonly object _syncGate = new();
    private readonly Thread _writer;
    /// <summary>
    /// Kept open without sharing so that a second process with the same instance name cannot open
    /// it; null when this process lost that race.
    /// </summary>
    private readonly FileStream? _instanceLock;
    private readonly string? _startupNote;
    /// <summary>
    /// Lines dropped since the last entry was queued; it is changed only through Interlocked.
    /// </summary>
    private int _dropped;

    public DailyFileLoggerProvider(string logDirectory, string instanceName, int retainDays)
    {
        _retainDays = retainDays;
        var notes = new List<string>();
        _logDirectory = ResolveWritableDirectory(logDirectory, notes);

        string instance = SanitizeForFileName(instanceName);
        string lockPath = Path.Combine(_logDirectory, "log-" + instance + ".lock");
        _instanceLock = TryLock(lockPath);
        if (_instanceLock is null)
        {
            int pid = Environment.ProcessId;
            notes.Add($"another process already writes the '{instance}' log in " +
                      $"{_logDirectory}; this one (pid {pid}) writes its own file");
            // Adding the process id gives this process its own file names; for example, instance
            // "api" in process 4321 writes log-api-4321-<date>.txt.
            instance = $"{instance}-{pid}";
        }
        _instance = instance;
        // The joined notes are written once, as a Warning, before the first line of the first file
        // opened.
        _startupNote = notes.Count > 0 ? string.Join("; ", notes) : null;

        // 起動時に保持日数を超えた古いログを消しておく。
        Prune(DateTime.Now);

        // A background thread does not keep the process alive on exit.
        _writer = new Thread(WriteLoop)
        {
            IsBackground = true,
            Name = "DailyFileLogger",
        };
        _writer.Start();
    }

    /// <summary>ログを書くディレクトリの絶対パス。</summary>
    public string LogDirectory => _logDirectory;

    /// <summary>指定した日付のログファイルのパス。</summary>
    public string FilePathFor(DateTime day) => Path.Combine(_logDirectory, FileNameFor(day));

    /// <summary>
    /// <c>log-&lt;instance&gt;-yyyy-MM-dd.txt</c>。
    /// </summary>
    public string FileNameFor(DateTime day) =>
        string.Create(CultureInfo.InvariantCulture,
                      $"log-{_instance}-{day:yyyy-MM-dd}.txt");

    public ILogger CreateLogger(string categoryName) => new DailyFileLogger(categoryName, this);

    /// <summary>これまでキューに積んだ行が書き出されるのを待つ。</summary>
    public void Flush(TimeSpan timeout)
    {
        // A marker with no text: when the writer reaches it, everything queued before it has been
        // handled.
        var marker = new Entry(DateTime.Now, null, new ManualResetEventSlim(false), 0);
        try
        {
            // If a full queue does not free a slot within the timeout, Flush returns without
            // waiting. Because the wait below has its own timeout, the total can reach twice the
            // timeout.
            if (!_queue.TryAdd(marker, timeout)) return;
        }
        catch (InvalidOperationException)
        {
            return;  // Shutdown 済み
        }
        marker.Written!.Wait(timeout);
    }

    /// <summary>書き込みスレッドを止める。</summary>
    public void Shutdown(TimeSpan timeout)
    {
        if (!_queue.IsAddingCompleted)
        {
            _queue.CompleteAdding();
        }
        // Join returns when the writer has drained the remaining queue or when the timeout passes,
        // whichever comes first.
        _writer.Join(timeout);
    }

    public void Dispose() => Shutdown(TimeSpan.FromSeconds(3));

    internal void Append(string categoryName, LogLevel logLevel, string message, Exception? exception)
    {
        DateTime now = DateTime.Now;
        // Formatting happens on the calling thread, so the writer thread only writes text.
        string text = Format(now, logLevel.ToString(), categoryName, message, exception);
        // Checking first avoids the exception path in the common case; a shutdown that races past
        // this check is caught below.
        if (_queue.IsAddingCompleted)
        {
            WriteSynchronously(now, text);
            return;
        }

        // Takes the pending dropped count so that it is reported in front of this entry; the count
        // is given back if the entry is not queued.
        int dropped = Interlocked.Exchange(ref _dropped, 0);
        var entry = new Entry(
            now, text,
            // Critical 行は書き出されるのを待つ。
            logLevel == LogLevel.Critical ? new ManualResetEventSlim(false) : null,
            dropped);
        bool added;
        try
        {
            // TryAdd without a timeout does not block; it returns false when the queue is at
            // capacity.
            added = _queue.TryAdd(entry);
        }
        catch (InvalidOperationException)
        {
            // CompleteAdding と行き違ったときは同期で書く。
            if (dropped > 0) Interlocked.Add(ref _dropped, dropped);
            WriteSynchronously(now, text);
            return;
        }
        if (!added)
        {
            // キューが満杯なら捨て、その数を次に書く行で知らせる。
            Interlocked.Add(ref _dropped, dropped + 1);
            return;
        }
        // Critical 行は書き出されるまで短く待つ。
        entry.Written?.Wait(TimeSpan.FromSeconds(3));
    }

    private static string Format(DateTime time, string level, string category,
                                 string message, Exception? exception)
    {
        // Each line has the form [yyyy-MM-dd HH:mm:ss.fff] [Level] Category - message, with the
        // exception's ToString on the lines that follow.
        var sb = new StringBuilder()
            .Append('[').Append(time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)).Append("] [")
            .Append(level).Append("] ")
            .Append(category).Append(" - ")
            .Append(message);
        if (exception is not null) sb.Append(Environment.NewLine).Append(exception);
        return sb.ToString();
    }

    private string DroppedNote(DateTime time, int dropped) => Format(
        time, nameof(LogLevel.Warning), nameof(DailyFileLoggerProvider),
        $"{dropped} log entries were dropped before this one: the write queue was full", null);

    // -------------------------------------------------------------
    // 書き込みスレッド
    // -------------------------------------------------------------

    private void WriteLoop()
    {
        StreamWriter? writer = null;
        DateTime current = default;
        // Measures the time since the current file's existence was last checked.
        var pathCheck = Stopwatch.StartNew();
        // Stays true until an entry gets past the open step, so if the first open fails, the
        // startup note is tried again with the next entry.
        bool firstEntry = true;
        try
        {
            // Blocks while waiting for entries and ends only when adding is completed and the
            // queue is empty, so Shutdown lets every queued line be written first.
            foreach (Entry entry in _queue.GetConsumingEnumerable())
            {
                try
                {
                    // 日付が変わった、または掃除などでファイルが消えていたら
                    // 開き直す。後者の検査はディスクへの問い合わせなので、
                    // ホットパスでは PathCheckPeriod に1回だけ行う。
                    if (writer is null || entry.Time.Date != current ||
                        (pathCheck.Elapsed > PathCheckPeriod && !File.Exists(FilePathFor(current))))
                    {
                        writer?.Dispose();
                        current = entry.Time.Date;
                        writer = OpenAppend(FilePathFor(current));
                        // Pruning on each reopen removes files that have aged past retention while
                        // the process runs, measured from the new date.
                        Prune(current);
                        pathCheck.Restart();
                        if (firstEntry && _startupNote is not null)
                        {
                            writer.WriteLine(Format(entry.Time, nameof(LogLevel.Warning),
                                                    nameof(DailyFileLoggerProvider),
                                                    _startupNote, null));
                        }
                    }
                    else if (pathCheck.Elapsed > PathCheckPeriod)
                    {
                        // The period has passed but the file still exists, so the next check waits
                        // another full period.
                        pathCheck.Restart();
                    }
                    firstEntry = false;
                    if (entry.DroppedBefore > 0)
                    {
                        writer.WriteLine(DroppedNote(entry.Time, entry.DroppedBefore));
                    }
                    if (entry.Text is not null) writer.WriteLine(entry.Text);
                    // キューが空いたとき、または書き出しを待つ呼び出し側がいるときは
                    // すぐディスクへ落とす。
                    if (_queue.Count == 0 || entry.Written is not null) writer.Flush();
                }
                catch
                {
                    // 書き込みの失敗は記録しない。捨てた行の数は戻し、
                    // 次の行でファイルを開き直す。
                    if (entry.DroppedBefore > 0)
                    {
                        Interlocked.Add(ref _dropped, entry.DroppedBefore);
                    }
                    try { writer?.Dispose(); } catch { }
                    writer = null;
                }
                finally
                {
                    // Set in finally so that Flush and Critical callers are released even when the
                    // write failed.
                    entry.Written?.Set();
                }
            }
        }
        finally
        {
            try { writer?.Dispose(); }
            catch { }
        }
    }

    /// <summary>
    /// 書き込みスレッドが止まったあとは、呼び出し側で直接ファイルへ書く。
    /// </summary>
    private void WriteSynchronously(DateTime time, string text)
    {
        try
        {
            lock (_syncGate)
            {
                using StreamWriter writer = OpenAppend(FilePathFor(time));
                // Drops from before shutdown are reported here, because the writer thread no
                // longer runs.
                int dropped = Interlocked.Exchange(ref _dropped, 0);
                if (dropped > 0)
                {
                    writer.WriteLine(DroppedNote(time, dropped));
                }
                writer.WriteLine(text);
            }
        }
        catch
        {
            // ロガーの失敗で呼び出し側を止めない。
        }
    }

    private static StreamWriter OpenAppend(string path)
    {
        // FileShare.ReadWrite lets OpenRead and other appenders open the same file while this
        // stream is open; FileMode.Append allows only write access.
        var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        // UTF-8 without a byte order mark, so appending to an existing file never puts a mark in
        // the middle of it.
        return new StreamWriter(stream, new UTF8Encoding(false));
    }

    /// <summary>
    /// 指定した日付のログを、書き込みを止めずに読む。
    /// ファイルが無ければ <c>null</c>。
    /// </summary>
    public FileStream? OpenRead(DateTime day)
    {
        string path = FilePathFor(day);
        // The share flags include Write and Delete so the writer can keep appending and Prune can
        // still delete the file while it is being read; the caller owns the stream and must
        // dispose it.
        return File.Exists(path)
            ? new FileStream(path, FileMode.Open, FileAccess.Read,
                             FileShare.Read | FileShare.Write | FileShare.Delete)
            : null;
    }

    // -------------------------------------------------------------
    // ファイル操作
    // -------------------------------------------------------------

    /// <summary>
    /// 書き込むディレクトリ。
    /// 設定された場所が使えないときは、作業ディレクトリの <c>logs</c> に
    /// 切り替えて、その理由を起動時の警告ログに残す。
    /// </summary>
    private static string ResolveWritableDirectory(string configured, List<string> notes)
    {
        string fallback = Path.Combine(Directory.GetCurrentDirectory(), "logs");
        // A blank setting becomes "logs", and a relative path is resolved against the current
        // directory.
        string chosen = Path.GetFullPath(string.IsNullOrWhiteSpace(configured) ? "logs" : configured);
        try
        {
            Directory.CreateDirectory(chosen);
            // Writing and deleting a probe file tests write access, which creating the directory
            // alone does not.
            string probe = Path.Combine(chosen, $".write-probe-{Environment.ProcessId}");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return chosen;
        }
        catch (Exception ex)
        {
            // When the chosen path already is the fallback there is nothing else to switch to, so
            // it is returned without a note.
            if (string.Equals(chosen, fallback, StringComparison.OrdinalIgnoreCase))
            {
                return fallback;
            }
            notes.Add($"log directory '{chosen}' is not usable ({ex.Message}); writing to '{fallback}'");
            // Errors from creating the fallback directory are ignored; later opens that fail
            // inside the write paths are swallowed there.
            try { Directory.CreateDirectory(fallback); } catch { }
            return fallback;
        }
    }

    private static FileStream? TryLock(string lockPath)
    {
        try
        {
            // FileShare.None makes every other open of this file fail with IOException while this
            // stream stays open.
            return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            return null;        // 既に別プロセスがこのログを握っている
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>保持日数を超えた日付ログファイルを消す。</summary>
    private void Prune(DateTime today)
    {
        if (_retainDays <= 0) return;
        // Example: with retainDays 7, today and the seven days before it are kept, and a file
        // dated eight days back is older than the cutoff and deleted.
        DateTime cutoff = today.Date.AddDays(-_retainDays);
        try
        {
            foreach (string file in Directory.EnumerateFiles(_logDirectory, "log-*.txt"))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                // Files with this instance's prefix are matched, and any other name only if it is
                // exactly as long as log-yyyy-MM-dd, which means it has no instance part. A
                // pid-suffixed instance's file also matches the shorter base prefix, but its stamp
                // then fails the exact parse, so the file is kept.
                string? stamp = name.StartsWith("log-" + _instance + "-", StringComparison.Ordinal)
                    ? name[("log-".Length + _instance.Length + 1)..]
                    : name.Length == "log-yyyy-MM-dd".Length ? name["log-".Length..] : null;
                if (stamp is not null &&
                    DateTime.TryParseExact(stamp, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                           DateTimeStyles.None, out DateTime day) &&
                    day < cutoff)
                {
                    // A file that cannot be deleted now stays for a later pass.
                    try { File.Delete(file); }
                    catch { }
                }
            }
        }
        catch
        {
        }
    }

    private static string SanitizeForFileName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string sanitized = new string(name
            .Select(c => invalid.Contains(c) || c == ' ' ? '_' : c).ToArray());
        return string.IsNullOrEmpty(sanitized) ? "app" : sanitized;
    }

    /// <summary>
    /// <see cref="ILogger"/> の実体。スコープは扱わない。
    /// </summary>
    private sealed class DailyFileLogger : ILogger
    {
        private readonly string _category;
        private readonly DailyFileLoggerProvider _provider;

        public DailyFileLogger(string category, DailyFileLoggerProvider provider)
        {
            _category = category;
            _provider = provider;
        }

        /// <summary>
        /// Scopes are not recorded; the nullable return type lets this method return null.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
                                Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            string message = formatter(state, exception);
            // Nothing is written when both the message and the exception are empty.
            if (string.IsNullOrEmpty(message) && exception is null) return;
            _provider.Append(_category, logLevel, message, exception);
        }
    }
}
