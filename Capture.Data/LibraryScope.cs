namespace Capture.Data;

/// <summary>一覧の範囲。null はすべて（ゴミ箱を除く）。</summary>
public enum LibraryScope
{
    /// <summary>星を付けたもの。</summary>
    Starred,
    /// <summary>ゴミ箱（捨てた順）。</summary>
    Trash,
}
