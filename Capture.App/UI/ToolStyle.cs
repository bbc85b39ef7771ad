using Capture.Editing;

namespace Capture.App.UI;

/// <summary>次に描く図形の見た目。選んだ図形の変更とは別に、道具を替えても引き継ぐ。</summary>
internal sealed class ToolStyle
{
    public ArgbColor Color { get; set; } = Palette.Red;
    public double Width { get; set; } = 4;
    public double FontSize { get; set; } = 24;
    /// <summary>番号の丸の直径。</summary>
    public double StepSize { get; set; } = 36;
    /// <summary>モザイクのブロックの大きさ。</summary>
    public int Block { get; set; } = 12;
    public int BlurRadius { get; set; } = 8;
    public FillStyle Fill { get; set; }
    public LineHead Head { get; set; } = LineHead.End;
    public bool Dashed { get; set; }
    /// <summary>文字に白い背景を付ける。</summary>
    public bool TextBackground { get; set; }
}
