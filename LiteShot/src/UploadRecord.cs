/*
 * One entry in the saved upload history, holding its link, times and optional deletion data.
 */
namespace LiteShot;

sealed class UploadRecord
{
    public string Url { get; set; } = "";
    public DateTime Time { get; set; }
    public DateTime? Expires { get; set; }
    public string? Id { get; set; }
    public string? DeleteToken { get; set; }
    /// <summary>
    /// A null Expires never expires; the check compares against local time.
    /// </summary>
    public bool Expired => Expires is { } e && e <= DateTime.Now;
}
