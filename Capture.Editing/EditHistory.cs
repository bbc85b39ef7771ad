/*
 * Keeps undo and redo stacks of whole document snapshots around a current document, and raises
 * Changed whenever Current or the stacks move. Apply records a finished edit. Preview replaces
 * Current without recording, and CommitFrom later records the state from before the previews. A
 * drag therefore calls Preview repeatedly and then CommitFrom once with its start document. Dirty
 * state compares Current with the last saved snapshot by reference.
 */
namespace Capture.Editing;

/// <summary>編集状態の履歴（Undo/Redo）。項目はイミュータブルなので、状態の参照だけを積む。</summary>
public sealed class EditHistory
{
    private EditDocument _saved;
    private readonly Stack<EditDocument> _undo = new();
    private readonly Stack<EditDocument> _redo = new();

    public EditHistory(EditDocument initial, int limit = 300)
    {
        if (limit < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }
        Current = initial;
        _saved = initial;
        Limit = limit;
    }

    public EditDocument Current { get; private set; }
    public int Limit { get; }
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public int UndoCount => _undo.Count;

    /// <summary>保存（書き出し）した状態から変わっているか。</summary>
    public bool IsDirty => !ReferenceEquals(Current, _saved);

    public event EventHandler? Changed;

    /// <summary>新しい編集。同じ状態なら何も積まない。</summary>
    public void Apply(EditDocument next)
    {
        // Reference equality is the test, so an equal but newly built document still counts as a
        // change.
        if (ReferenceEquals(next, Current))
        {
            return;
        }
        _undo.Push(Current);
        _redo.Clear();
        Trim();
        Current = next;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>履歴に積まない一時状態（ドラッグ中の仮結果など）。</summary>
    public void Preview(EditDocument next)
    {
        // Neither stack is touched, so redo entries survive until the commit.
        Current = next;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Preview で動かした結果を履歴に確定する。</summary>
    public void CommitFrom(EditDocument start)
    {
        if (ReferenceEquals(start, Current))
        {
            return;
        }
        // Current already holds the result, so only the pre-drag snapshot is pushed, and one undo
        // returns to it.
        _undo.Push(start);
        _redo.Clear();
        Trim();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public bool Undo()
    {
        if (_undo.Count == 0)
        {
            return false;
        }
        _redo.Push(Current);
        Current = _undo.Pop();
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public bool Redo()
    {
        if (_redo.Count == 0)
        {
            return false;
        }
        _undo.Push(Current);
        Current = _redo.Pop();
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>書き出し完了時点で呼ぶ。以降の未保存状態を判定する。</summary>
    public void MarkSaved() => _saved = Current;

    /// <summary>指定した書き出し結果を保存済みに切り替える。</summary>
    public void MarkSaved(EditDocument saved) => _saved = saved;

    private void Trim()
    {
        if (_undo.Count <= Limit)
        {
            return;
        }
        // Stack enumeration starts at the newest entry. Taking Limit entries, reversing them and
        // pushing them again keeps their order and drops only the oldest snapshots.
        var keep = _undo.Take(Limit).Reverse().ToList();
        _undo.Clear();
        foreach (var doc in keep)
        {
            _undo.Push(doc);
        }
    }
}
