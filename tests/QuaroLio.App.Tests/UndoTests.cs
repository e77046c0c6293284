/*
 * Tests UndoManager with BookDocument snapshots. The caller pushes a snapshot before each edit.
 * Undo and Redo each take a snapshot of the current state and return the one that book.Restore
 * should apply. Snapshots hold their own copies, so later edits leave them unchanged. Push keeps
 * at most Limit entries and empties the redo list.
 */
using QuaroLio.App.Models;
using QuaroLio.App.Services;
using Xunit;

namespace QuaroLio.App.Tests;

public class UndoTests
{
    private static BookDocument BookWithOnePage()
    {
        var book = new BookDocument();
        book.Pages.Add(new PageItem { PaperWidthMm = 210, PaperHeightMm = 297 });
        return book;
    }

    [Fact]
    public void An_added_annotation_is_undone_and_redone()
    {
        var book = BookWithOnePage();
        var undo = new UndoManager();
        var text = new TextAnnotation { Text = "追記" };

        // Pushed before the Add, so this snapshot is the state that Undo returns to; its label
        // becomes RedoLabel after Undo.
        undo.Push(book.Snapshot("テキストを追加", new[] { text.Id }));
        book.Pages[0].Annotations.Add(text);

        // The current state, with the text, is handed over so that Redo can give it back.
        var before = undo.Undo(book.Snapshot("", new[] { text.Id }));
        Assert.NotNull(before);
        book.Restore(before!);
        Assert.Empty(book.Pages[0].Annotations);
        Assert.Equal("テキストを追加", undo.RedoLabel);

        var after = undo.Redo(book.Snapshot("", Array.Empty<string>()));
        book.Restore(after!);
        var restored = Assert.IsType<TextAnnotation>(Assert.Single(book.Pages[0].Annotations));
        Assert.Equal(text.Id, restored.Id);
        Assert.Equal("追記", restored.Text);
        // Redo returns the snapshot given to Undo, so the selection is text.Id, not the empty list
        // passed to Redo.
        Assert.Equal(new[] { text.Id }, after!.SelectedIds);
        Assert.False(undo.CanRedo);
    }

    [Fact]
    public void Snapshots_are_not_changed_by_later_edits()
    {
        var book = BookWithOnePage();
        var snapshot = book.Snapshot("移動", Array.Empty<string>());
        book.Pages[0].Annotations.Add(new ShapeAnnotation());
        book.Pages.Add(new PageItem());

        // The snapshot was taken with one page and no annotations, so both edits made after it are
        // gone.
        book.Restore(snapshot);

        Assert.Single(book.Pages);
        Assert.Empty(book.Pages[0].Annotations);
    }

    [Fact]
    public void Push_drops_the_oldest_past_the_Limit_and_clears_redo()
    {
        var book = BookWithOnePage();
        var undo = new UndoManager { Limit = 2 };
        undo.Push(book.Snapshot("1", Array.Empty<string>()));
        undo.Push(book.Snapshot("2", Array.Empty<string>()));
        undo.Undo(book.Snapshot("", Array.Empty<string>()));
        Assert.True(undo.CanRedo);

        // Trace with Limit 2: after pushing 1 and 2 and undoing, only 1 is left. Pushing 3 empties
        // redo and gives [1, 3]; pushing 4 drops 1 and gives [3, 4]. Two undos then empty the
        // list.
        undo.Push(book.Snapshot("3", Array.Empty<string>()));
        undo.Push(book.Snapshot("4", Array.Empty<string>()));

        Assert.False(undo.CanRedo);
        Assert.Equal("4", undo.UndoLabel);
        undo.Undo(book.Snapshot("", Array.Empty<string>()));
        Assert.Equal("3", undo.UndoLabel);
        undo.Undo(book.Snapshot("", Array.Empty<string>()));
        Assert.False(undo.CanUndo);
    }
}
