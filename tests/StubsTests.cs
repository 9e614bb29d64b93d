/*
 * Runs the app's upload, AI, balance and update clients against in-process stub servers on
 * loopback, each started on port 0 and pointed to through settings or SyncNodeClient.Base. Restore
 * captures the settings in memory and on disk plus the AI base address before a test changes them,
 * and puts them back on dispose. The upload tests decrypt what the stub serves with BouncyCastle's
 * AES-GCM to prove the link's key opens the image; the update tests build a random release file
 * and clean up both it and its download.
 */
using System.Drawing.Imaging;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using LiteShot.Stubs;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using static LiteShot.Tests.TestSupport;

namespace LiteShot.Tests;

/// <summary>The app's own clients against the stand-ins in stubs/, run in this process on loopback.</summary>
public class StubsTests
{
    /// <summary>
    /// One shared client for reading what the stubs serve directly.
    /// </summary>
    static readonly HttpClient Http = new();

    static byte[] Png(Bitmap bitmap)
    {
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    /// <summary>
    /// Puts AppSettings.Current, the settings file and SyncNodeClient.Base back as they were, since
    /// the clients read their servers from the settings and Updater saves them.
    /// </summary>
    sealed class Restore : IDisposable
    {
        /// <summary>
        /// Captured as fields at construction, so a Restore must be created before the test changes
        /// anything.
        /// </summary>
        readonly string memory = JsonSerializer.Serialize(AppSettings.Current);
        readonly SettingsFileBackup file = new();
        readonly string syncNode = SyncNodeClient.Base;

        public void Dispose()
        {
            RestoreSettings(memory);
            file.Dispose();
            SyncNodeClient.Base = syncNode;
        }
    }

    // ------------------------------------------------------------------ fortefile.com

    [Fact]
    public async Task Upload_LinkOpensTheScreenshotWithItsKey_AndDeleteRemovesIt()
    {
        using var restore = new Restore();
        // Port 0 lets the stub pick a free port; BaseUrl reports which one.
        using var server = FortefileStub.Start(0);
        AppSettings.Current.FortefileServer = server.BaseUrl;
        using var shot = Solid(40, 30, Color.SteelBlue);
        var png = Png(shot);

        // An encrypted upload puts the decryption key in the URL fragment.
        var upload = await Uploader.UploadAsync(png, "1h", encrypt: true);
        var link = upload.Url.Split('#');
        Assert.Equal(server.BaseUrl + "/" + upload.Id, link[0]);
        // "1h" sets the expiry to at most one hour from now; the lower bound allows a minute for
        // the request.
        Assert.True(upload.Expires > DateTime.Now.AddMinutes(59) && upload.Expires <= DateTime.Now.AddHours(1));
        // The page decrypts in the browser; the blob it fetches opens with the key in the fragment.
        Assert.Contains("crypto.subtle.decrypt", await Http.GetStringAsync(link[0]));
        var blob = await Http.GetByteArrayAsync(link[0] + "/raw");
        // The fragment is base64url without padding: '-' and '_' are mapped back and '=' added up
        // to a multiple of four, e.g. a 43-character fragment gets (4 - 3) % 4 = 1 '='.
        var key = Convert.FromBase64String(link[1].Replace('-', '+').Replace('_', '/') + new string('=', (4 - link[1].Length % 4) % 4));
        var gcm = new GcmBlockCipher(new AesEngine());
        // The blob's first 12 bytes are the nonce and the tag is 128 bits; the rest is ciphertext
        // followed by the tag.
        gcm.Init(false, new AeadParameters(new KeyParameter(key), 128, blob.Take(12).ToArray()));
        var plain = new byte[gcm.GetOutputSize(blob.Length - 12)];
        // ProcessBytes returns how many bytes it wrote, and DoFinal writes the rest from that
        // offset and checks the tag, throwing if it does not match.
        gcm.DoFinal(plain, gcm.ProcessBytes(blob, 12, blob.Length - 12, plain, 0));
        Assert.Equal(png, plain);

        await Uploader.DeleteAsync(new UploadRecord { Id = upload.Id, DeleteToken = upload.DeleteToken });
        // After delete the page itself answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync(link[0])).StatusCode);
    }

    [Fact]
    public async Task SearchUpload_IsServedAsThePngItself()
    {
        using var restore = new Restore();
        using var server = FortefileStub.Start(0);
        // The trailing slash checks that the upload URL is built without a doubled slash.
        AppSettings.Current.FortefileServer = server.BaseUrl + "/";
        using var shot = Solid(20, 10, Color.OrangeRed);
        var png = Png(shot);

        var upload = await Uploader.UploadAsync(png, "1h", encrypt: false);

        // Unencrypted uploads have no key, so no fragment, and the URL serves the PNG bytes as
        // they are.
        Assert.DoesNotContain("#", upload.Url);
        using var response = await Http.GetAsync(upload.Url);
        Assert.Equal("image/png", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal(png, await response.Content.ReadAsByteArrayAsync());
    }

    // ------------------------------------------------------------------ SyncNode

    [Fact]
    public async Task AiEdit_IsRefusedForBalance_UntilTheAccountHasOne()
    {
        using var restore = new Restore();
        // GetTempFileName creates an empty file, so at first no account has a balance.
        var accounts = Path.GetTempFileName();
        try
        {
            using var server = SyncNodeStub.Start(0, accounts);
            SyncNodeClient.Base = server.BaseUrl;
            AiService.ApiKey = "sn-test-edit";
            using var shot = Solid(64, 48, Color.Red);

            var refused = await Assert.ThrowsAsync<SyncNodeException>(() => AiService.EditAsync(shot, "Make it dark mode", null, default));
            // 402 is the status for an empty balance, and Friendly turns it into the message shown
            // to the user.
            Assert.Equal(402, refused.Status);
            Assert.Equal("Your SyncNode balance is empty. Top up at syncnode.ai/billing.", AiService.Friendly(refused));

            // The same running stub accepts the next request once the file gives the key a
            // balance.
            File.WriteAllText(accounts, """{"sn-test-edit":{"balance":1}}""");
            using var edited = await AiService.EditAsync(shot, "Make it dark mode", null, default);

            Assert.Equal(shot.Size, edited.Size);
            // The stand-in inverts the colours: red comes back cyan.
            var pixel = edited.GetPixel(32, 24);
            // Inverted red is (0, 255, 255); the thresholds leave room for small colour shifts.
            Assert.True(pixel.R < 40 && pixel.G > 215 && pixel.B > 215, pixel.ToString());
        }
        finally
        {
            File.Delete(accounts);
        }
    }

    [Fact]
    public async Task AskAi_AnswersEachTurn_AndTheBalanceShowsWhatItCost()
    {
        using var restore = new Restore();
        var accounts = Path.GetTempFileName();
        try
        {
            File.WriteAllText(accounts, """{"sn-test-chat":{"balance":1}}""");
            using var server = SyncNodeStub.Start(0, accounts);
            SyncNodeClient.Base = server.BaseUrl;
            using var shot = Solid(120, 80, Color.White);
            // One AskAi keeps the conversation, so the second question is counted as question 2.
            var chat = new AskAi(shot);

            var first = await chat.AskAsync("What's in this screenshot?", "sn-test-chat", AskAi.ModelId, default);
            Assert.Contains("You asked: \"What's in this screenshot?\"", first);
            Assert.Contains("120 × 80 pixels", first);
            var second = await chat.AskAsync("And what next?", "sn-test-chat", AskAi.ModelId, default);
            Assert.Contains("question 2", second);
            Assert.Equal(2, chat.Turns);

            // Two answered turns took 0.02 off the starting balance of 1.
            Assert.Equal(0.98m, await SyncNodeClient.BalanceAsync("sn-test-chat"));
            Assert.Equal(0m, await SyncNodeClient.BalanceAsync("sn-test-unknown"));
            // A blank key is refused with 401, while an unknown but well-formed key just has a
            // zero balance.
            Assert.Equal(401, (await Assert.ThrowsAsync<SyncNodeException>(() => SyncNodeClient.BalanceAsync(" "))).Status);
        }
        finally
        {
            File.Delete(accounts);
        }
    }

    // ------------------------------------------------------------------ updates

    /// <summary>A random release file with a name no other test uses, so no earlier download is reused.</summary>
    static string Release()
    {
        // A fresh folder and file name per call, so Remove can delete exactly this release and its
        // downloads.
        var folder = Path.Combine(Path.GetTempPath(), "liteshot-release-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, $"LiteShot-{Guid.NewGuid():N}.exe");
        var bytes = new byte[200_000];
        new Random(7).NextBytes(bytes);
        File.WriteAllBytes(file, bytes);
        return file;
    }

    /// <summary>
    /// The download folder is per version; 9.0.0 matches the version the update stubs are started
    /// with.
    /// </summary>
    static string Downloads => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LiteShot", "Updates", "9.0.0");

    static void Remove(string release)
    {
        Directory.Delete(Path.GetDirectoryName(release)!, recursive: true);
        if (!Directory.Exists(Downloads)) return;
        // The prefix match also removes any extra files whose names start with the release name.
        foreach (var file in Directory.GetFiles(Downloads, Path.GetFileName(release) + "*")) File.Delete(file);
        // The version folder is removed only when empty, so downloads from other runs are left
        // alone.
        if (!Directory.EnumerateFileSystemEntries(Downloads).Any()) Directory.Delete(Downloads);
    }

    [Fact]
    public async Task Update_IsFoundDownloadedAndChecked()
    {
        using var restore = new Restore();
        var release = Release();
        try
        {
            using var server = UpdateStub.Start(0, "9.0.0", release, "Faster uploads");
            AppSettings.Current.UpdateServer = server.BaseUrl;

            // A found update is also stored in settings as LatestVersion, which the tray text
            // reads.
            var info = await Updater.CheckNowAsync();

            Assert.NotNull(info);
            Assert.Equal(new Version(9, 0, 0), info!.Version);
            Assert.Equal("Faster uploads", info.Notes);
            Assert.Equal("9.0.0", AppSettings.Current.LatestVersion);
            var downloaded = await Updater.DownloadAsync(info, installed: false);
            // The downloaded copy must be byte for byte the served release.
            Assert.Equal(File.ReadAllBytes(release), File.ReadAllBytes(downloaded));

            // Nothing on another channel: the check finds no update and clears the offer.
            AppSettings.Current.UpdateChannel = "beta";
            // Checking a channel the stub has nothing on returns null and also clears
            // Updater.Available.
            Assert.Null(await Updater.CheckNowAsync());
            Assert.Null(Updater.Available);
        }
        finally
        {
            Remove(release);
        }
    }

    [Fact]
    public async Task Update_TamperedEnvelopeOrFile_IsRefused()
    {
        // No Restore here: the envelope is fetched straight from the stub and parsed with its base
        // URL rather than through the check.
        var release = Release();
        try
        {
            using var server = UpdateStub.Start(0, "9.0.0", release);
            var envelope = await Http.GetStringAsync(server.BaseUrl + "/v1/latest?channel=stable");
            var info = Updater.Parse(envelope, server.BaseUrl);

            // A payload changed after signing fails against the key this build embeds.
            using var parsed = JsonDocument.Parse(envelope);
            var doc = parsed.RootElement;
            // The payload is changed but the old signature kept, so signature verification must
            // fail.
            var tampered = JsonSerializer.Serialize(new
            {
                payload = doc.GetProperty("payload").GetString()!.Replace("9.0.0", "9.9.9"),
                signature = doc.GetProperty("signature").GetString(),
            });
            Assert.Equal("The update isn't signed by Cydarel, so it wasn't installed.",
                Assert.Throws<UpdateException>(() => Updater.Parse(tampered, server.BaseUrl)).Message);

            // A file changed on the server after signing is refused by its hash, and not kept.
            var bytes = File.ReadAllBytes(release);
            // One flipped byte changes the file's hash while its size stays the same.
            bytes[1000] ^= 0xFF;
            File.WriteAllBytes(release, bytes);
            var refused = await Assert.ThrowsAsync<UpdateException>(() => Updater.DownloadAsync(info, installed: false));
            Assert.Equal("The download doesn't match the signed release, so it wasn't installed.", refused.Message);
            // The rejected download must not be left in the download folder.
            Assert.Empty(Directory.GetFiles(Downloads, Path.GetFileName(release) + "*"));
        }
        finally
        {
            Remove(release);
        }
    }
}
