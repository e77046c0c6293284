using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace QuaroLio.App.Models;

/// <summary>複数の印刷ジョブのページを集めた 1 冊の本。</summary>
public sealed class BookDocument
{
    /// <summary>Instance number shown after the title, e.g. " [2]".</summary>
    public static string InstanceSuffix { get; set; } = "";

    public string? FilePath { get; set; }
    public ObservableCollection<PageItem> Pages { get; } = new();
    public List<SourceDocument> Sources { get; } = new();

    public string Title => (FilePath is null ? "ALL-JOINT-PRINTER" : System.IO.Path.GetFileName(FilePath)) + InstanceSuffix;

    /// <summary>Copies the pages as they are now, for undo.</summary>
    public BookSnapshot Snapshot(string label, IEnumerable<string> selectedIds) => new()
    {
        Label = label,
        Pages = Pages.Select(p => p.Clone()).ToList(),
        SelectedIds = selectedIds.ToList(),
    };

    /// <summary>Puts the snapshot's pages back in place of the current ones.</summary>
    public void Restore(BookSnapshot snapshot)
    {
        Pages.Clear();
        foreach (var p in snapshot.Pages) Pages.Add(p);
    }
}

/// <summary>UndoManager が保持する本の状態。</summary>
public sealed class BookSnapshot
{
    public string Label { get; set; } = "";
    public List<PageItem> Pages { get; set; } = new();
    public List<string> SelectedIds { get; set; } = new();
}
