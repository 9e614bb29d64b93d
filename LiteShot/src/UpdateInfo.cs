/*
 * Declares what Updater reads from a signed release: the release itself, each file it lists, and
 * the exception whose message is shown when a check, download or install step refuses it.
 */
namespace LiteShot;

/// <summary>A signed release, with the server it came from, which DownloadAsync fetches its file from.</summary>
internal sealed record UpdateInfo(Version Version, string Notes, DateTime Published, IReadOnlyList<UpdateFile> Files, string Server);

/// <summary>One file of a release: "msi" or "portable", its plain file name, its size in bytes and its lowercase SHA-256.</summary>
internal sealed record UpdateFile(string Kind, string Name, long Size, string Sha256);

/// <summary>Raised with a message fit to show the user as it is.</summary>
internal sealed class UpdateException(string message) : Exception(message);
