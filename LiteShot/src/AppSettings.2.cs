/*
 * Holds the user's preferences as one JSON-serialized object. It is loaded once into Current the
 * first time the type is touched, and Save writes the whole object back. Every public read-write
 * property becomes a JSON field. Properties missing from the file keep the initializer defaults
 * shown here, so older files still load after new settings are added. Directory is also the root
 * that other code builds on, such as the user font folder.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace LiteShot;

sealed class AppSettings
{
    /// <summary>
    /// Must stay declared above Current: static initializers run in text order, so if it moved
    /// below, Load would run while Options was still null.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// Callers change properties on this shared instance and then call Save. The private setter
    /// means only this class can replace the instance.
    /// </summary>
    public static AppSettings Current { get; private set; } = Load();
    /// <summary>
    /// Resolves to a LiteShot folder under the per-user application data folder, recomputed on
    /// every read rather than cached.
    /// </summary>
    public static string Directory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LiteShot");
    static string FilePath => Path.Combine(Directory, "settings.json");

    /// <summary>
    /// A missing, unreadable or malformed file, or a JSON null, silently yields defaults; a file
    /// that fails to load is first copied to settings.json.bad, so the next save doesn't destroy it.
    /// </summary>
    static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Options) ?? new();
        }
        catch { try { File.Copy(FilePath, FilePath + ".bad", true); } catch { } }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists. It is needed on the
            // first save, before the folder has been created.
            System.IO.Directory.CreateDirectory(Directory);
            // Any serialization or I/O failure is dropped by the empty catch below, so callers get
            // no signal that the write didn't happen.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Options));
        }
        catch { }
    }

    /// <summary>
    /// Hotkeys are stored by enum name rather than number. A combination such as Shift |
    /// PrintScreen holds modifier bits together with the key code.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Keys HotkeyCapture { get; set; } = Keys.PrintScreen;
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Keys HotkeyFullScreen { get; set; } = Keys.Shift | Keys.PrintScreen;
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Keys HotkeyLastRegion { get; set; } = Keys.Control | Keys.PrintScreen;
    public string SaveFolder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "LiteShot");
    public string FileNamePattern { get; set; } = "Screenshot_{yyyy-MM-dd_HH-mm-ss}";
    public string ImageFormat { get; set; } = "png";
    public int JpegQuality { get; set; } = 92;
    public bool AskWhereToSave { get; set; } = true;
    public string UploadLifetime { get; set; } = "24h";
    public string AiEditModel { get; set; } = "kontext-pro";
    public string AiEditCustomModel { get; set; } = "";
    public string AiEditCustomField { get; set; } = "input_image";
    public string AiVideoModel { get; set; } = "seedance-lite";
    public string AiVideoCustomModel { get; set; } = "";
    public string AiVideoCustomField { get; set; } = "image";
    public int AiVideoDuration { get; set; } = 5;       // seconds
    public List<string> AiEditPrompts { get; set; } = new();
    public List<string> AiVideoPrompts { get; set; } = new();
    public bool DetectWindows { get; set; } = true;
    public bool ShowNotifications { get; set; } = true;

    public bool AutoUpdate { get; set; } = false;
    public string? UpdateServer { get; set; }
    public string UpdateChannel { get; set; } = "stable";
    public DateTime? LastUpdateCheck { get; set; }

    // editor memory — what you pick sticks around for the next snip
    public int AnnotationColor { get; set; } = unchecked((int)0xFFFF3B30);
    public bool FirstRunShown { get; set; } = false;
    public string TextFamily { get; set; } = FontRegistry.DefaultFamily;
    public bool TextBold { get; set; } = false;
    public bool TextItalic { get; set; } = false;
    public string TextAlign { get; set; } = "Left";
    public string TextLook { get; set; } = "Plain";
    public int[]? LastRegion { get; set; }       // x,y,w,h of the previous snip, for “repeat last region”
    public bool CaptureCursor { get; set; } = false;
    public Dictionary<string, float> ToolSizes { get; set; } = new();  // per-tool stroke size

    /// <summary>
    /// The upload history lives in the same settings file, so every Save rewrites it along with the
    /// preferences.
    /// </summary>
    public List<UploadRecord> Uploads { get; set; } = new();
    public bool AutoSaveCopies { get; set; } = false;
    public string? LastSaveDirectory { get; set; }
    public bool AutoBlurNames { get; set; } = false;
    public bool ShowMagnifier { get; set; } = false;
    public string? FortefileServer { get; set; }
    public string? SyncNodeKey { get; set; }
}
