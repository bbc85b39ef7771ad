namespace Capture.App.UI;

/// <summary>SessionPanel のボタン。Glyph は MDL2 の記号、Tooltip は指したときの説明。</summary>
internal sealed record PanelButton(string Text, string Glyph, ButtonKind Kind, Action Click, string Tooltip);
