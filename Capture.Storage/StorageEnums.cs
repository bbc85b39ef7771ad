namespace Capture.Storage;

/// <summary>検算の結果。</summary>
public enum VerifyOutcome { Match, Mismatch, Missing, CloudOnly, Unreadable }

/// <summary>ステージングに残った .partial の状態。</summary>
public enum LeftoverState
{
    /// <summary>名前が規則外で、どの画像か分からない。</summary>
    Unknown,
    /// <summary>転送先に同じ名前が無い（移す前に止まった）。</summary>
    Orphan,
    /// <summary>転送先に同じ名前がある（移したあとに残った）。</summary>
    Duplicate,
    /// <summary>書き込み中。</summary>
    InUse,
}
