/*
 * Runs personal-information detection over each tile in turn, shifts every hit from tile-local to
 * full-image coordinates, and keeps only the first of any same-kind hits that overlapping tiles
 * both report.
 */
using System.Windows.Forms.VisualStyles;

namespace LiteShot.Overlay;

internal sealed partial class CaptureOverlay : Form
{
    /// <summary>
    /// 逐片识别个人信息，换算回整图坐标，并去掉分片重叠处的重复结果。
    /// </summary>
    private static async Task<List<Redaction>> AccumulateAsync(List<(Bitmap, int)> tiles, string[] keywords, Rectangle area)
    {
        var kept = new List<Redaction>();
        foreach (var (tile, dy) in tiles)
        {
            // Each tile is disposed once it is scanned, so the caller gives up ownership of every
            // bitmap in the list.
            using var t = tile;
            foreach (var r in await PersonalInfo.FindAsync(t, keywords, true).ConfigureAwait(false))
            {
                var moved = r with { Area = new Rectangle(r.Area.X + area.X, r.Area.Y + dy, r.Area.Width, r.Area.Height) };
                // 分片重叠区会被相邻两片各识别一次——同类且重叠度>50%者只保留一个，避免重复打码
                if (!kept.Any(a => a.Face == moved.Face && Overlap(a.Area, moved.Area) > 0.5f)) kept.Add(moved);
            }
        }

        return kept;
    }
}
