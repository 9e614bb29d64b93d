/*
 * net48 lacks a few APIs the app was written against. They are supplied here as extension members
 * (C# 14 extension blocks) and an internal MathF, so the call sites stay as written. HighDpiMode and
 * the SetHighDpiMode extension sit outside any namespace, like ApplicationConfiguration.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using LiteShot;

/// <summary>
/// SetHighDpiMode treats only DpiUnaware differently. Every other member takes the same path.
/// </summary>
internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

internal static class ApplicationCompat
{
    extension(Application)
    {
        /// <summary>Per-monitor awareness where Windows offers it, else system awareness; nothing
        /// elsewhere.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode)
        {
            // Off Windows, or when DpiUnaware is requested, nothing is changed and false is
            // returned.
            if (!Native.IsWindows || mode == HighDpiMode.DpiUnaware) return false;
            // If the per-monitor call returns false, the || falls through to system awareness. If
            // its export is missing on older Windows, the catch falls back to system awareness
            // instead.
            try { return Native.SetProcessDpiAwarenessContext((IntPtr)(-4)) || Native.SetProcessDPIAware(); }
            catch (EntryPointNotFoundException) { return Native.SetProcessDPIAware(); }
        }
    }

    /// <summary>
    /// The getter always reports false and the setter discards its value, so call sites written for
    /// the newer dialog compile unchanged.
    /// </summary>
    extension(FolderBrowserDialog dialog)
    {
        /// <summary>The net48 dialog has no title of its own to set; the description is shown.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }
    }
}

namespace LiteShot
{
    /// <summary>
    /// Each method works in double and casts the result back to float. Round rounds halves to even,
    /// so 0.5f gives 0 and 1.5f gives 2.
    /// </summary>
    internal static class MathF
    {
        public static float Ceiling(float x) => (float)Math.Ceiling(x);
        public static float Floor(float x) => (float)Math.Floor(x);
        public static float Round(float x) => (float)Math.Round(x);
        public static float Sqrt(float x) => (float)Math.Sqrt(x);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
    }

    internal static class Compat
    {
        extension(Math)
        {
            // Below min gives min and above max gives max. For example, Clamp(1.5, 0.0, 1.0) gives
            // 1.0.
            public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
            public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
            public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
        }

        extension(string s)
        {
            // An empty string returns false instead of indexing past its end.
            public bool StartsWith(char c) => s.Length > 0 && s[0] == c;
            public bool EndsWith(char c) => s.Length > 0 && s[s.Length - 1] == c;
            // StringSplitOptions.None keeps empty pieces, so "a,,b".Split(",") gives "a", "" and
            // "b".
            public string[] Split(string separator) => s.Split([separator], StringSplitOptions.None);
        }

        extension(int)
        {
            // The span is copied to a string first. The string overload then parses with the
            // current culture's number format.
            public static int Parse(ReadOnlySpan<char> s, NumberStyles style) => int.Parse(s.ToString(), style);
        }

        extension<TKey, TValue>(Dictionary<TKey, TValue> d)
        {
            // A missing key yields default(TValue), which is null for references and 0 for
            // numbers.
            public TValue? GetValueOrDefault(TKey key) => d.TryGetValue(key, out var v) ? v : default;

            // Two lookups are made. A duplicate key returns false and leaves the stored value
            // unchanged.
            public bool TryAdd(TKey key, TValue value)
            {
                if (d.ContainsKey(key)) return false;
                d.Add(key, value);
                return true;
            }
        }

        extension<TKey, TValue>(KeyValuePair<TKey, TValue> pair)
        {
            // This lets foreach (var (key, value) in dictionary) compile against net48 pairs.
            public void Deconstruct(out TKey key, out TValue value)
            {
                key = pair.Key;
                value = pair.Value;
            }
        }

        extension<T>(IEnumerable<T> source)
        {
            // The first item is always taken. A later item replaces it only when its key compares
            // strictly greater, so ties keep the earliest. Keys 3, 5, 5 pick the first 5. An empty
            // source returns default, and the selector runs once per item.
            public T? MaxBy<TKey>(Func<T, TKey> selector)
            {
                var comparer = Comparer<TKey>.Default;
                T? best = default;
                TKey? bestKey = default;
                bool any = false;
                foreach (var item in source)
                {
                    var key = selector(item);
                    if (!any || comparer.Compare(key, bestKey!) > 0) (best, bestKey, any) = (item, key, true);
                }
                return best;
            }
        }

        extension(Task task)
        {
            // Only RanToCompletion counts, so faulted and canceled tasks give false.
            public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
        }

        extension(Environment)
        {
            /// <summary>The program's own file: under Mono the process image is the runtime, so the
            /// entry assembly is asked.</summary>
            public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location ?? Process.GetCurrentProcess().MainModule?.FileName;
            // The current process is queried again on every read.
            public static int ProcessId => Process.GetCurrentProcess().Id;
        }

        extension(Convert)
        {
            // BitConverter gives uppercase pairs joined by dashes, such as "0A-FF". Removing the
            // dashes leaves "0AFF".
            public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
        }

        extension(SHA256)
        {
            // The token is checked only before Task.Run starts the work. The hash covers the
            // stream from its current position to its end.
            public static Task<byte[]> HashDataAsync(Stream stream, CancellationToken ct = default) =>
                Task.Run(() =>
                {
                    using var sha = SHA256.Create();
                    return sha.ComputeHash(stream);
                }, ct);
        }

        extension(File)
        {
            // With overwrite, any existing destination is deleted before the move. If the move
            // then throws, the old destination file is already gone.
            public static void Move(string source, string destination, bool overwrite)
            {
                if (overwrite && File.Exists(destination)) File.Delete(destination);
                File.Move(source, destination);
            }

            // FileMode.Create truncates an existing file. The stream is opened for asynchronous
            // I/O with an 81920-byte buffer.
            public static async Task WriteAllBytesAsync(string path, byte[] bytes, CancellationToken ct = default)
            {
                using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 81920, useAsync: true);
                await file.WriteAsync(bytes, 0, bytes.Length, ct);
            }
        }

        extension(Stream stream)
        {
            // Read may return fewer bytes than asked, so it loops until the buffer is full. A
            // zero-byte read means end of stream and throws, leaving the bytes read so far in the
            // buffer. An empty buffer returns at once.
            public void ReadExactly(byte[] buffer)
            {
                int done = 0;
                while (done < buffer.Length)
                {
                    int read = stream.Read(buffer, done, buffer.Length - done);
                    if (read == 0) throw new EndOfStreamException();
                    done += read;
                }
            }

            // The read always targets the whole buffer from offset 0.
            public Task<int> ReadAsync(byte[] buffer, CancellationToken ct) => stream.ReadAsync(buffer, 0, buffer.Length, ct);

            // Array-backed memory is written in place through its segment. Any other memory is
            // first copied into a new array.
            public Task WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct) =>
                MemoryMarshal.TryGetArray(buffer, out var segment)
                    ? stream.WriteAsync(segment.Array!, segment.Offset, segment.Count, ct)
                    : stream.WriteAsync(buffer.ToArray(), 0, buffer.Length, ct);
        }

        extension(HttpContent content)
        {
            public Task<string> ReadAsStringAsync(CancellationToken ct) => content.ReadAsStringAsync();
            public Task<Stream> ReadAsStreamAsync(CancellationToken ct) => content.ReadAsStreamAsync();
        }

        extension(HttpClient client)
        {
            // GetAsync's default completion option buffers the whole body before returning, so the
            // token covers the download. A non-success status throws HttpRequestException.
            public async Task<byte[]> GetByteArrayAsync(string url, CancellationToken ct)
            {
                using var response = await client.GetAsync(url, ct);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsByteArrayAsync();
            }
        }

        // Shims added by other areas go below.
    }
}
