/*
 * Holds every user preference as one object that System.Text.Json reads from and writes to a
 * single indented settings.json in the roaming application data folder. The shared instance is
 * loaded once, the first time the type is touched. Callers change its properties and then call
 * Save, which writes the whole object back. UploadRecord entries are nested in the same file as
 * the upload history.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LiteShot
{
    /// <summary>One completed upload, for the Uploads manager.</summary>
    internal sealed class UploadRecord
    {
        public DateTime Time { get; set; }
        public string Url { get; set; } = "";
        public DateTime? Expires { get; set; }
        public string? Id { get; set; }
        public string? DeleteToken { get; set; }
        /// <summary>
        /// Compared against local time on every read, so a record turns expired without any write,
        /// and a record with no Expires never expires. With default serializer options this
        /// get-only value is also written to the file but ignored when read back.
        /// </summary>
        public bool Expired => Expires.HasValue && Expires.Value <= DateTime.Now;
    }

    /// <summary>
    /// User-tunable settings, persisted as JSON under roaming app data.
    /// </summary>
    internal sealed class AppSettings
    {
        /// <summary>
        /// One options instance serves both Load and Save. Since no naming policy is set, JSON keys
        /// match the property names exactly.
        /// </summary>
        private static readonly JsonSerializerOptions Options =
            new JsonSerializerOptions { WriteIndented = true };

        /// <summary>
        /// Public because FontRegistry places its Fonts folder under this same directory, next to
        /// settings.json.
        /// </summary>
        public static string Directory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LiteShot");

        private static string FilePath => Path.Combine(Directory, "settings.json");

        /// <summary>The settings the tray app currently runs with.</summary>
        public static AppSettings Current { get; private set; } = Load();

        // Each hotkey can be rebound on its own.
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public Keys HotkeyCapture { get; set; } = Keys.PrintScreen;
        /// <summary>
        /// The string converter stores flag combinations by name, so this default is written as the
        /// names of PrintScreen and Shift joined with a comma rather than as a number.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public Keys HotkeyFullScreen { get; set; } = Keys.PrintScreen | Keys.Shift;
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public Keys HotkeyLastRegion { get; set; } = Keys.PrintScreen | Keys.Control;

        /// <summary>
        /// The default is computed when the object is constructed, so a missing file, or a file
        /// without this key, gets the current user's Pictures path.
        /// </summary>
        public string SaveFolder { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "LiteShot");

        public string FileNamePattern { get; set; } = "Screenshot_{yyyy-MM-dd_HH-mm-ss}";

        public bool AutoSaveCopies { get; set; }
        public bool AskWhereToSave { get; set; } = true;
        public string ImageFormat { get; set; } = "png";
        public int JpegQuality { get; set; } = 92;
        public string? LastSaveDirectory { get; set; }

        public string UploadLifetime { get; set; } = "24h";
        public string? FortefileServer { get; set; }
        public string? SyncNodeKey { get; set; }
        /// <summary>
        /// Null or blank keeps SyncNodeClient's own address; TrayApp.ApplySettings points the
        /// client at any other.
        /// </summary>
        public string? SyncNodeServer { get; set; }

        public string AiEditModel { get; set; } = "kontext-pro";
        public string AiEditCustomModel { get; set; } = "";
        public string AiEditCustomField { get; set; } = "input_image";
        public string AiVideoModel { get; set; } = "seedance-lite";
        public string AiVideoCustomModel { get; set; } = "";
        public string AiVideoCustomField { get; set; } = "image";
        public int AiVideoDuration { get; set; } = 5;
        public string AiChatModel { get; set; } = "anthropic/claude-sonnet-5.5";
        /// <summary>
        /// These start empty so callers can add without a null check, but a file that sets them to
        /// JSON null still deserializes as null.
        /// </summary>
        public List<string> AiEditPrompts { get; set; } = new();
        public List<string> AiVideoPrompts { get; set; } = new();
        public bool ShowMagnifier { get; set; }
        public bool BrightMode { get; set; }        // solid black toolbars, bigger white icons, yellow for what is on
        public bool ButtonLabels { get; set; }      // a short name on every toolbar button
        public bool CaptureCursor { get; set; }     // include the mouse pointer in the capture
        public bool DetectWindows { get; set; } = true;
        public bool HidePersonalInfo { get; set; }
        /// <summary>
        /// The getter always returns false, the type default, so WhenWritingDefault keeps this key
        /// out of every saved file while a true value in a loaded file still runs the setter.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool AutoBlurNames { get => false; set { if (value) HidePersonalInfo = true; } }  // superseded — only read, so an old "true" carries over to HidePersonalInfo

        public List<string> RedactKeywords { get; set; } = new();
        public bool ShowNotifications { get; set; } = true;
        public bool CheckForUpdates { get; set; } = true;
        public bool AutoUpdate { get; set; }
        public string? UpdateServer { get; set; }
        public DateTime? LastUpdateCheck { get; set; }
        public string? InstallId { get; set; }
        public string? LastCountedDay { get; set; }
        public bool CountUsage { get; set; } = true;
        public string UpdateChannel { get; set; } = "stable";

        // Picked annotation strokes remember colour and size, so choices stick.
        public int AnnotationColor { get; set; } = unchecked((int)0xFFFF3B30);
        /// <summary>
        /// Holds a family name that FontRegistry.Resolve and IsAvailable match against loaded fonts
        /// while ignoring case.
        /// </summary>
        public string TextFamily { get; set; } = FontRegistry.DefaultFamily;  // font used for text annotations
        public string TextAlign { get; set; } = "Left";
        public string TextLook { get; set; } = "Plain";

        public string? LastRunVersion { get; set; }
        public string? LatestVersion { get; set; }
        public DateTime? UpdatedAt { get; set; }

        public string? NotesVersion { get; set; }
        public string? Notes { get; set; }

        public bool FirstRunShown { get; set; }      // one-time welcome

        public bool TextBold { get; set; }
        public bool TextItalic { get; set; }

        public Dictionary<string, float> ToolSizes { get; set; } = new();  // pen width / pixelate strength

        /// <summary>
        /// Null until a region has been stored; when set it is expected to hold four values.
        /// </summary>
        public int[]? LastRegion { get; set; }        // x, y, w, h of the last capture, virtual-screen coords
        public List<UploadRecord> Uploads { get; set; } = new();   // completed uploads, for the manager

        /// <summary>
        /// Keys missing from the file keep their initializer values, because the parameterless
        /// constructor runs before the JSON is applied, and unknown keys are ignored. A missing
        /// file, a read failure, malformed JSON or a literal null document all yield a fresh
        /// default object, so loading never throws. A file that fails to load is first copied to
        /// settings.json.bad, so the next save doesn't destroy what it held.
        /// </summary>
        private static AppSettings Load()
        {
            try
            {
                var path = FilePath;
                if (File.Exists(path))
                    return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Options) ?? new();
            }
            catch { try { File.Copy(FilePath, FilePath + ".bad", true); } catch { } }
            return new();
        }

        /// <summary>
        /// Rewrites the whole file from this instance. Every I/O or serialization error is
        /// swallowed, so the caller gets no signal that a save failed.
        /// </summary>
        public void Save()
        {
            try
            {
                // Fully qualified because this class's own static Directory property hides the
                // System.IO type here. The folder is created first because the first save can
                // happen before it exists.
                System.IO.Directory.CreateDirectory(Directory);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Options));
            }
            catch { }
        }
    }
}
