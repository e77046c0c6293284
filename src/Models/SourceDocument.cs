/*
 * Plain data holders for imported images and source documents, plus a crop rectangle in normalised
 * coordinates. Each Id defaults to a new GUID in 32-digit hex form.
 */
namespace QuaroLio.App.Models;

/// <summary>印刷の元になる画像ファイル（アセット）。</summary>
public sealed class AssetFile
{
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
    public string Path { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public int PixelWidth { get; set; }
    public int PixelHeight { get; set; }
}

/// <summary>
/// 正規化座標（0〜1）で表す切り抜き矩形。
/// </summary>
public struct CropRect
{
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }

    public static CropRect Full => new() { X = 0, Y = 0, W = 1, H = 1 };
    /// <summary>
    /// A 0.0001 slack lets values with small floating-point error still count as the full image.
    /// </summary>
    public bool IsFull => X <= 0.0001 && Y <= 0.0001 && W >= 0.9999 && H >= 0.9999;
    /// <summary>
    /// Arguments are relative to this rectangle. Example: {0.5,0,0.5,1} with (0.5,0.5,0.5,0.5)
    /// gives {0.75,0.5,0.25,0.5}.
    /// </summary>
    public CropRect SubRect(double x, double y, double w, double h)
        => new() { X = X + x * W, Y = Y + y * H, W = W * w, H = H * h };
}

/// <summary>取り込み済みのソース文書。</summary>
public sealed class SourceDocument
{
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
    public string Path { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// Set at construction in UTC.
    /// </summary>
    public System.DateTime ImportedUtc { get; set; } = System.DateTime.UtcNow;
}
