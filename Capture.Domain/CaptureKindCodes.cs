/*
 * Maps each capture kind to the three-letter code written in file names and back. ToCode and
 * TryParse must list the same pairs, or names written with one will fail to parse with the other.
 */
namespace Capture.Domain;

/// <summary>ファイル名に埋め込む種別記号（3文字）</summary>
public static class CaptureKindCodes
{
    /// <summary>
    /// An enum value outside the eight listed throws rather than yielding a name that TryParse
    /// could not read.
    /// </summary>
    public static string ToCode(this CaptureKind kind) => kind switch
    {
        CaptureKind.Region    => "RGN",
        CaptureKind.Full      => "FUL",
        CaptureKind.Window    => "WIN",
        CaptureKind.Scroll    => "SCR",
        CaptureKind.Recording => "REC",
        CaptureKind.Frame     => "FRM",
        CaptureKind.Import    => "IMP",
        CaptureKind.Derived   => "DRV",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    public static bool TryParse(string code, out CaptureKind kind)
    {
        // Matching is case-sensitive, so "rgn" fails; unknown codes leave kind at its default and
        // return false.
        switch (code)
        {
            case "RGN": kind = CaptureKind.Region; return true;
            case "FUL": kind = CaptureKind.Full; return true;
            case "WIN": kind = CaptureKind.Window; return true;
            case "SCR": kind = CaptureKind.Scroll; return true;
            case "REC": kind = CaptureKind.Recording; return true;
            case "FRM": kind = CaptureKind.Frame; return true;
            case "IMP": kind = CaptureKind.Import; return true;
            case "DRV": kind = CaptureKind.Derived; return true;
            default: kind = default; return false;
        }
    }
}
