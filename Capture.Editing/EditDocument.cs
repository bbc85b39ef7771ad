/*
 * Describes one annotation session as an immutable record: a reference to the base image, an
 * optional crop, finishing options and the ordered annotation items. The readable area, the output
 * size and whether anything was edited are derived from these. Those derived values are marked
 * JsonIgnore, so they are never written.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using Capture.Imaging;

namespace Capture.Editing;

/// <summary>注釈セッションのファイル形式。</summary>
public sealed record EditDocument
{
    /// <summary>形式名（.capture.json と同じ規約）。</summary>
    public const string FormatName = "capture.edit";

    /// <summary>形式の版。互換でない変更をしたら上げ、古いアプリは開けない旨を出す。</summary>
    public const int CurrentFormatVersion = 1;

    /// <summary>項目数の上限。これを超えた注釈ファイルは採らない（読み込みの不正対策）。</summary>
    public const int MaxItems = 10_000;

    public string Format { get; init; } = FormatName;
    public int FormatVersion { get; init; } = CurrentFormatVersion;

    /// <summary>原本。編集面ファイルだけが正であり、注釈ファイルにはこの参照しか書かない。</summary>
    public required BaseImageRef Base { get; init; }

    /// <summary>切り抜き。画像座標での矩形で、原本の内側でなければならない。null は原本全体。</summary>
    public RectI? Crop { get; init; }

    public FinishOptions Finish { get; init; } = FinishOptions.None;

    /// <summary>注釈項目の列。表示順＝描く順で、並びを入れ替えればそのまま重なりの順になる。</summary>
    public ImmutableList<AnnotationItem> Items { get; init; } = [];

    /// <summary>切り抜き後の読み取り範囲（未指定なら原本全体）。</summary>
    [JsonIgnore]
    public RectI ImageArea => Crop ?? new RectI(0, 0, Base.Width, Base.Height);

    /// <summary>仕上げまで含めた出力の大きさ。</summary>
    [JsonIgnore]
    public (int Width, int Height) OutputSize
    {
        get
        {
            // Padding, border and shadow margin are added on every side. An 800×600 area with
            // padding 16, border 2 and margin 10 therefore grows by 56 to 856×656.
            var extend = 2 * (Finish.Padding + Finish.Border + Finish.ShadowMargin);
            return (ImageArea.Width + extend, ImageArea.Height + extend);
        }
    }

    /// <summary>原本に手を入れていないか（保存時に注釈ファイルを作らない判断に使う）。</summary>
    [JsonIgnore]
    public bool HasEdits => Items.Count > 0 || Crop != null || !Finish.IsNone;

    /// <summary>原寸の原本から注釈セッションを始める（注釈なし）。</summary>
    public static EditDocument ForImage(string captureId, int width, int height, string? sha256)
        => new() { Base = new BaseImageRef(captureId, 1, width, height, sha256) };
}
