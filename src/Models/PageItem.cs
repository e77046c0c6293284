using System.Collections.ObjectModel;
using System.Linq;

namespace QuaroLio.App.Models;

/// <summary>本の 1 ページ。</summary>
public sealed class PageItem
{
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
    /// <summary>Id of the SourceDocument the page was imported from.</summary>
    public string SourceId { get; set; } = "";
    /// <summary>Index of the page in that source.</summary>
    public int PageIndex { get; set; }
    public double PaperWidthMm { get; set; }
    public double PaperHeightMm { get; set; }
    public ObservableCollection<Annotation> Annotations { get; set; } = new();

    public PageItem Clone() => new()
    {
        Id = Id, SourceId = SourceId, PageIndex = PageIndex,
        PaperWidthMm = PaperWidthMm, PaperHeightMm = PaperHeightMm,
        Annotations = new(Annotations.Select(a => a.Clone())),
    };

    public override string ToString() => PaperCatalog.Describe(PaperWidthMm, PaperHeightMm);
}
