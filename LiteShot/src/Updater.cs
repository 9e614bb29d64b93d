/*
 * Looks for a newer release on an update server, accepts it only if its payload verifies against
 * the ECDSA key embedded in the assembly, then downloads and installs it. LatestAsync sends the
 * request, with the once-a-day install token that CountMe adds, and hands the body to Parse, which
 * refuses a bad signature, product name or file list. CheckAsync and CheckNowAsync keep only
 * releases newer than CurrentVersion, and CheckNowAsync also records the outcome in AppSettings
 * and Available. DownloadAsync fetches the one file FileFor picks, capping its size and hashing it
 * as it streams, and Install hands it to msiexec or to SwapExe. CleanUp, on a later start, removes
 * the replaced exe and download folders that are no longer needed.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LiteShot;

/// <summary>
/// Finds, downloads, checks and installs LiteShot releases.
///
/// Only what's on the update server, and only if it's signed by the update key, is installed - that's all a
/// signature is for. The download is checked against the size and SHA-256 in the signed file list too,
/// and is left alone if anything doesn't match. Whether the build has the key is what turns the update
/// checker on: a build without one fails the same closed way a broken install does.
/// </summary>
internal static class Updater
{
    // This build's version, cut to three parts.
    public static Version CurrentVersion { get; } = Version.Parse(
        (typeof(Updater).Assembly.GetName().Version ?? new Version(1, 0, 0)).ToString(3));

    // Where to check: the settings first, or failing that the UpdateServer metadata baked into the build.
    public static string? Server
    {
        get
        {
            // A setting that is whitespace-only counts as unset and falls through to the assembly
            // metadata.
            var server = AppSettings.Current.UpdateServer;
            if (string.IsNullOrWhiteSpace(server))
                server = typeof(Updater).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                    .FirstOrDefault(a => a.Key == "UpdateServer")?.Value;
            return string.IsNullOrWhiteSpace(server) ? null : server.Trim().TrimEnd('/');
        }
    }

    // Without both of these there's nothing the checker could install no matter what the server said,
    // so it should neither check nor nag.
    public static bool Configured => Server != null && PublicKeyPem != null;

    /// <summary>
    /// Shared by LatestAsync and DownloadAsync; static initializers run in textual order, so
    /// CurrentVersion is already set when CreateClient builds the User-Agent from it.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    /// <summary>
    /// Null when the resource isn't embedded, which makes Configured false and makes Parse throw
    /// unless a key is passed in.
    /// </summary>
    private static string? PublicKeyPem { get; } = ReadPublicKey();

    private static string? ReadPublicKey()
    {
        using var stream = typeof(Updater).Assembly.GetManifestResourceStream("LiteShot.update-public-key.pem");
        if (stream == null) return null;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static HttpClient CreateClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"LiteShot/{CurrentVersion}");
        return http;
    }

    // -- Checking ----------------------------------------------------------------------------

    /// <summary>The newest signed release on the server, or null if the server has none.</summary>
    public static async Task<UpdateInfo?> LatestAsync(CancellationToken ct = default)
    {
        var server = Server ?? throw new UpdateException("Updates aren't set up in this build.");
        // Escaped because the channel setting goes straight into the query string.
        var channel = Uri.EscapeDataString(AppSettings.Current.UpdateChannel);
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{server}/v1/latest?channel={channel}");
        // CountMe may add the install header to this request; it returns the day to record, or
        // null when no ping is sent.
        var day = CountMe(request);
        using var response = await Http.SendAsync(request, ct);
        // Recorded once SendAsync returns, whatever the status, but not when sending throws, so a
        // failed connection leaves the ping to be retried on a later check that day.
        if (day != null) AppSettings.Current.LastCountedDay = day;   // only once the server heard the ping
        // A 404 means no release on this channel and is reported as null, not as an error.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        if (!response.IsSuccessStatusCode)
            throw new UpdateException($"The update server answered {(int)response.StatusCode}.");

        return Parse(await response.Content.ReadAsStringAsync(ct), server);
    }

    // The anonymous ping: this install's own random token, sent at most once per UTC day.
    // Nothing about the machine or the person.
    private static string? CountMe(HttpRequestMessage request)
    {
        var settings = AppSettings.Current;
        // Invariant culture keeps the "yyyy-MM-dd" text stable across locales, so it compares
        // reliably with LastCountedDay.
        var day = DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        if (!settings.CountUsage || settings.LastCountedDay == day) return null;
        // A null id, or one of any length other than 32, is replaced by a GUID in "N" form, which
        // is 32 hex digits without hyphens; it is kept in AppSettings.Current and persists when
        // the settings are next saved.
        if (settings.InstallId is not { Length: 32 }) settings.InstallId = Guid.NewGuid().ToString("N");
        request.Headers.Add("X-LiteShot-Install", settings.InstallId);
        return day;
    }

    /// <summary>The signed release, but only when it's newer than this one, which is what the tray nag wants.</summary>
    public static async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        var latest = await LatestAsync(ct);
        // Both an equal or older version and a null result from a 404 come out as null.
        return latest is { } u && u.Version > CurrentVersion ? u : null;
    }

    /// <summary>
    /// The newer release the last check found, if there is one, so that Settings can offer it as
    /// soon as it opens without asking the server again.
    /// </summary>
    public static UpdateInfo? Available { get; private set; }

    // The version Settings should offer as soon as it opens: the one a check found this time, or failing
    // that the newer version a check saved earlier.
    public static Version? Newer
    {
        get
        {
            // A release found in this run wins; otherwise the saved string must parse and be
            // newer, e.g. saved "2.1.0" with CurrentVersion 2.0.0 gives 2.1.0, while saved "2.0.0"
            // gives null.
            if (Available?.Version is { } found) return found;
            return System.Version.TryParse(AppSettings.Current.LatestVersion, out var saved) && saved > CurrentVersion
                ? saved : null;
        }
    }

    /// <summary>Checks now, remembers what was found, and returns the release if it's newer than this one.</summary>
    public static async Task<UpdateInfo?> CheckNowAsync()
    {
        // Runs the request off the calling thread; the code after the await resumes on the
        // caller's context, since there's no ConfigureAwait.
        var latest = await Task.Run(() => LatestAsync());

        // Remember when that was, and what it found.
        var settings = AppSettings.Current;
        // Local time, unlike the UTC day CountMe uses.
        settings.LastUpdateCheck = DateTime.Now;
        // Null when the server had no release, which clears any version saved earlier.
        settings.LatestVersion = latest?.Version.ToString();

        // The notes are kept only for the release this copy is running, so that they're there the next
        // time the settings open too.
        if (latest is { Version: var version } && version == CurrentVersion && !string.IsNullOrWhiteSpace(latest.Notes))
        {
            // Only when the server's latest is exactly this build's version; notes for other
            // versions are left as they were.
            settings.NotesVersion = version.ToString();
            settings.Notes = latest.Notes.Trim();
        }
        // A failed check throws out of LatestAsync before any of this, so LastUpdateCheck and the
        // saved version are left unchanged.
        settings.Save();

        // Overwritten on every check, so finding nothing newer clears an earlier offer.
        return Available = latest is { Version: var newer } && newer > CurrentVersion ? latest : null;
    }

    /// <summary>What to say when a check went wrong.</summary>
    public static string Describe(Exception ex) => ex switch
    {
        UpdateException => ex.Message,
        HttpRequestException or TaskCanceledException =>
            "Couldn't reach the update server. Check your connection and try again.",
        _ => ex.Message,
    };

    /// <summary>True when this run should look like the update it's the result of.</summary>
    /// <returns>
    /// Either because the caller says so directly, or because the version last run is older than this one.
    /// </returns>
    internal static bool WasUpdated(string? lastRunVersion, bool justUpdated)
        => justUpdated || (System.Version.TryParse(lastRunVersion, out var previous) && previous < CurrentVersion);

    /// <summary>Reads a signed envelope and returns its contents only if the signature checks out.</summary>
    /// <remarks>
    /// <para>There's deliberately no HTTP in this method, so a tampered release can be checked for
    /// without a server.</para>
    /// <para>A release signed with any other key - say the test key, while the installed build trusts
    /// the real one - is unsigned as far as this copy is concerned, and is refused the same way.</para>
    /// </remarks>
    internal static UpdateInfo Parse(string envelopeJson, string server, string? publicKeyPem = null)
    {
        string inner;
        byte[] signature;
        try
        {
            // This first stage only unwraps the envelope: a missing property, a non-string value,
            // which makes GetString throw InvalidOperationException, or bad base64 all become the
            // same UpdateException.
            using var doc = JsonDocument.Parse(envelopeJson);
            // A null payload becomes "", which then fails verification instead of being parsed.
            inner = doc.RootElement.GetProperty("payload").GetString() ?? "";
            signature = Convert.FromBase64String(doc.RootElement.GetProperty("signature").GetString() ?? "");
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or FormatException or InvalidOperationException)
        {
            throw new UpdateException("The update server sent something LiteShot doesn't understand.");
        }

        // A key passed in overrides the embedded one; with neither, this throws before any
        // verification. BouncyCastle does the ECDSA, which Mono doesn't implement.
        var pem = publicKeyPem ?? PublicKeyPem
            ?? throw new UpdateException("This build has no update signing key.");
        var key = (Org.BouncyCastle.Crypto.AsymmetricKeyParameter)new Org.BouncyCastle.OpenSsl.PemReader(new StringReader(pem)).ReadObject();
        // The signature covers the exact UTF-8 bytes of the payload string and is checked before
        // that string is parsed, so changing any byte fails; PLAIN-ECDSA expects the IEEE P1363
        // (r||s) signature format.
        var verifier = Org.BouncyCastle.Security.SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        verifier.Init(false, key);
        var data = Encoding.UTF8.GetBytes(inner);
        verifier.BlockUpdate(data, 0, data.Length);
        if (!verifier.VerifySignature(signature))
            throw new UpdateException("The update isn't signed by Cydarel, so it wasn't installed.");

        try
        {
            using var doc = JsonDocument.Parse(inner);
            var root = doc.RootElement;
            // This UpdateException isn't in the catch filter below, so its own message reaches the
            // caller.
            if (root.GetProperty("product").GetString() != "LiteShot")
                throw new UpdateException("That update is for a different product.");

            // Each entry needs kind, name, size and sha256; a missing one throws
            // KeyNotFoundException and a size that isn't an Int64-sized number throws
            // FormatException, both caught below.
            var files = root.GetProperty("files").EnumerateArray()
                .Select(f => new UpdateFile(
                    f.GetProperty("kind").GetString() ?? "",
                    f.GetProperty("name").GetString() ?? "",
                    f.GetProperty("size").GetInt64(),
                    f.GetProperty("sha256").GetString() ?? ""))
                .ToList();

            // These names are about to be written into a folder and run (or, for the portable exe,
            // copied over the real one), so they're checked as plain file names rather than paths that
            // could point anywhere.
            if (files.Any(f => !FileName.IsMatch(f.Name) || f.Name.StartsWith('.') || !Hex.IsMatch(f.Sha256) || f.Size <= 0))
                throw new UpdateException("The update lists a file LiteShot won't download.");

            // The version is required, and Version.Parse throws ArgumentException or
            // FormatException on bad text, both caught; notes default to "" and published to
            // DateTime.MinValue. The server is the one that was queried, not a value from the
            // payload.
            return new UpdateInfo(
                System.Version.Parse(root.GetProperty("version").GetString() ?? ""),
                root.TryGetProperty("notes", out var notes) ? notes.GetString() ?? "" : "",
                root.TryGetProperty("published", out var published) && published.TryGetDateTime(out var date) ? date : DateTime.MinValue,
                files,
                server);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or FormatException or InvalidOperationException or ArgumentException)
        {
            throw new UpdateException("The update's details are incomplete.");
        }
    }

    // -- Installing --------------------------------------------------------------------------

    // Which install LiteShot was run from. A copy running from the installer's folder is updated with
    // the MSI; any other copy is portable and updates itself as one exe.
    private static string InstallFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "LiteShot");

    /// <summary>
    /// Each release gets its own subfolder named by its three-part version, e.g. Updates\2.1.0,
    /// which CleanUp later prunes by that name.
    /// </summary>
    private static string UpdatesFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LiteShot", "Updates");

    /// <summary>
    /// Allows 1 to 100 letters, digits, dots, underscores or hyphens, so names like "a/b" and
    /// "..\x" never match; Parse also refuses names starting with a dot.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex FileName =
        new(@"^[A-Za-z0-9._-]{1,100}$");
    /// <summary>
    /// Lowercase only, which matches the hex that Sha256Async and DownloadAsync produce; a signed
    /// list with uppercase hashes is refused by Parse.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Hex =
        new("^[0-9a-f]{64}$");

    /// <summary>
    /// A case-insensitive comparison of the running exe's folder, which decides whether FileFor
    /// picks the "msi" or the "portable" entry.
    /// </summary>
    public static bool IsInstalled =>
        string.Equals(Path.GetDirectoryName(Environment.ProcessPath), InstallFolder, StringComparison.OrdinalIgnoreCase);

    /// <summary>The one file of a release this copy installs from.</summary>
    public static UpdateFile? FileFor(UpdateInfo info, bool installed) =>
        info.Files.FirstOrDefault(f => f.Kind == (installed ? "msi" : "portable"));

    /// <summary>
    /// Downloads a release to the updates folder, checking its size and SHA-256 against the signed
    /// list as it goes, so it's written down at all only if it's the release that was signed, and is
    /// left alone if a download was already done and still checks out.
    /// </summary>
    public static async Task<string> DownloadAsync(
        UpdateInfo info, bool installed, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // The first entry of the matching kind is used.
        var file = FileFor(info, installed)
            ?? throw new UpdateException("This release has no download for your copy of LiteShot.");

        var folder = Path.Combine(UpdatesFolder, info.Version.ToString(3));
        Directory.CreateDirectory(folder);
        // Parse has already restricted the name to a plain file name, so this path stays inside
        // the version folder; an existing file is reused only if both its length and its hash
        // match.
        var path = Path.Combine(folder, file.Name);

        // Already have it and it still checks out - so re-hashing it is cheaper than downloading it.
        if (File.Exists(path) && new FileInfo(path).Length == file.Size && await Sha256Async(path, ct) == file.Sha256)
            return path;

        // Bytes go to ".part" and are renamed into place only after the size and hash match, so
        // path never holds an unchecked file.
        var part = path + ".part";
        try
        {
            // ResponseHeadersRead streams the body instead of buffering it all; the name is
            // escaped into the URL.
            using var response = await Http.GetAsync(
                $"{info.Server}/v1/download/{info.Version.ToString(3)}/{Uri.EscapeDataString(file.Name)}",
                HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
                throw new UpdateException($"The download failed ({(int)response.StatusCode}).");

            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;
            using (var source = await response.Content.ReadAsStreamAsync(ct))
            using (var target = File.Create(part))
            {
                var buffer = new byte[81920];
                // Loops until ReadAsync returns 0 at end of stream, binding each positive count to
                // read.
                while (await source.ReadAsync(buffer, ct) is > 0 and var read)
                {
                    // The cap is checked before writing, e.g. with Size 1000, chunks of 800 then
                    // 300 make 1100 and throw before the second chunk reaches disk.
                    total += read;
                    // Stop straight away if it's more than the signed list said it would be.
                    if (total > file.Size) throw new UpdateException("The download is bigger than the release says.");
                    hash.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    // A fraction from 0 to 1, e.g. 40,960 of 81,920 bytes reports 0.5.
                    progress?.Report((double)total / file.Size);
                }
            }

            // Also catches a short download, e.g. a stream that ends at 900 of 1000 bytes.
            if (total != file.Size || Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != file.Sha256)
                throw new UpdateException("The download doesn't match the signed release, so it wasn't installed.");

            // Overwrite replaces a copy from an earlier download that failed the check above.
            File.Move(part, path, overwrite: true);
            return path;
        }
        finally
        {
            // Runs on every exit: after the move there's no .part left, and on failure it discards
            // the partial file; errors are ignored.
            try { File.Delete(part); } catch { }
        }
    }

    private static async Task<string> Sha256Async(string path, CancellationToken ct)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).ToLowerInvariant();
    }

    /// <summary>
    /// Hands over to the downloaded file. Installer updates are left to msiexec, and then start the
    /// installed copy. Portable ones swap the exe and start again, with --wait so whatever is being
    /// replaced has finished closing first.
    /// </summary>
    public static void Install(string file, string exe)
    {
        // The route is chosen by the file's extension, not by its kind in the signed list.
        if (file.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
        {
            // Through cmd rather than straight to msiexec, so that LiteShot is started again once the
            // installer has finished.
            var cmd = $@"/c start """" /wait msiexec /i ""{file}"" /qn /norestart & start """" ""{exe}"" --updated";
            // "&" runs the second start whatever msiexec returns, and "/wait" holds it until
            // msiexec has exited; /qn runs without UI and /norestart stops a reboot.
            Process.Start(new ProcessStartInfo("cmd.exe", cmd)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            return;
        }
        SwapExe(file, exe);
        // Started directly, with this process's id after --wait.
        Process.Start(new ProcessStartInfo(exe, $"--updated --wait {Environment.ProcessId}")
        {
            UseShellExecute = false,
        });
    }

    // The replaced exe is left behind as .old, which CleanUp removes on a later start.
    internal static void SwapExe(string file, string exe)
    {
        var old = exe + ".old";
        // An .old left from an earlier swap is removed first, since File.Move fails when its
        // target already exists.
        if (File.Exists(old)) File.Delete(old);
        File.Move(exe, old);          // fine even where LiteShot is running - only the copy is replaced
        try
        {
            // Copy, not move, so the downloaded file stays in the updates folder; the exe path is
            // free because it was just renamed.
            File.Copy(file, exe);
        }
        catch
        {
            // Puts the original back so the exe path is never left empty, then rethrows the copy
            // error.
            File.Move(old, exe);
            throw;
        }
    }

    /// <summary>Removes what updates leave behind: the exe that was replaced once it's no longer running.</summary>
    public static void CleanUp()
    {
        try
        {
            var exe = Environment.ProcessPath;
            // Deleting fails while the old exe is still in use; the error is swallowed and the
            // delete is tried again on a later start.
            if (exe != null && File.Exists(exe + ".old")) File.Delete(exe + ".old");
        }
        catch { }

        // A downloaded update is in %LocalAppData%, which nothing cleans out for you.
        try
        {
            if (!Directory.Exists(UpdatesFolder)) return;
            // With CurrentVersion 2.1.0, folders "2.0.0", "2.1.0" and "temp" are deleted while
            // "2.2.0" is kept.
            foreach (var dir in Directory.GetDirectories(UpdatesFolder))
            {
                // Folders are named by version; one that isn't a version, or isn't newer than this
                // build, is no longer needed.
                if (!Version.TryParse(Path.GetFileName(dir), out var version) || version <= CurrentVersion)
                    Directory.Delete(dir, recursive: true);
            }
        }
        catch { }
    }
}
