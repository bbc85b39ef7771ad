namespace Capture.App.UI;

/// <summary>エディタの道具。並びは道具バーの順（キーは V A L R E T B N H P M U F C）。</summary>
internal enum EditorTool { Select, Arrow, Line, Rect, Ellipse, Text, Callout, Step, Highlight, Pen, Pixelate, Blur, Redact, Crop }
