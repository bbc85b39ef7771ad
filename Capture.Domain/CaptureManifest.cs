/*
 * Enumerations for where a capture came from, how sensitive it is, and what role each produced
 * file plays.
 */
namespace Capture.Domain;

/// <summary>キャプチャ成果物の出所。`_system/captures.db` の `kind` 列と値を揃える。</summary>
public enum CaptureKind
{
    Region,
    Full,
    Window,
    Scroll,
    Recording,
    Frame,
    Import,
    Derived,
}

/// <summary>キャプチャの機微分類（4 分類）。</summary>
public enum Classification
{
    Normal,
    Confidential,
    Personal,
    IdentityDocument,
}

/// <summary>キャプチャ成果物ファイルの役割。</summary>
public enum FileRole
{
    Image,
    EditDoc,
}
