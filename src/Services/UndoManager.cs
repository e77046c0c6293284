using QuaroLio.App.Models;

namespace QuaroLio.App.Services;

/// <summary>
/// Linear undo/redo over whole-book snapshots.
/// </summary>
public sealed class UndoManager
{
    private readonly List<BookSnapshot> _undo = new();
    private readonly List<BookSnapshot> _redo = new();

    public int  Limit { get; set; } = 60;

    public event System.EventHandler? Changed;

    public bool   CanUndo    => _undo.Count > 0;
    public bool   CanRedo    => _redo.Count > 0;
    public string? UndoLabel => _undo.Count > 0 ? _undo[^1].Label : null;
    public string? RedoLabel => _redo.Count > 0 ? _redo[^1].Label : null;

    /// <summary>Record the state as it was *before* a mutation.  Clearing the
    /// redo stack on every new edit keeps the history strictly linear.</summary>
    public void Push(BookSnapshot before)
    {
        _undo.Add(before);
        // Only the oldest entry is dropped per push, so if Limit is lowered the history shrinks by
        // at most one per edit. A Limit of 0 or less leaves the undo list empty after each push.
        if (_undo.Count > Limit) _undo.RemoveAt(0);
        _redo.Clear();
        Changed?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>Pop the most recent snapshot and produce the one to restore,
    /// capturing <paramref name="current"/> so the step can be redone.</summary>
    public BookSnapshot? Undo(BookSnapshot current)
    {
        // Nothing to undo returns null and raises no Changed event.
        if (_undo.Count == 0) return null;
        BookSnapshot s = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        // The redo entry keeps the undone step's label but holds current's Pages and SelectedIds
        // references as given, not copies.
        _redo.Add(new BookSnapshot { Label = s.Label, Pages = current.Pages, SelectedIds = current.SelectedIds });
        Changed?.Invoke(this, System.EventArgs.Empty);
        return s;
    }

    public BookSnapshot? Redo(BookSnapshot current)
    {
        if (_redo.Count == 0) return null;
        BookSnapshot s = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        // Redo adds to the undo list without applying Limit and leaves the rest of the redo list
        // intact.
        _undo.Add(new BookSnapshot { Label = s.Label, Pages = current.Pages, SelectedIds = current.SelectedIds });
        Changed?.Invoke(this, System.EventArgs.Empty);
        return s;
    }

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
        Changed?.Invoke(this, System.EventArgs.Empty);
    }
}
