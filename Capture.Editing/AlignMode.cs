namespace Capture.Editing;

/// <summary>揃え方。基準は選んだ項目をまとめて囲む矩形。</summary>
public enum AlignMode { Left, CenterHorizontal, Right, Top, CenterVertical, Bottom }
