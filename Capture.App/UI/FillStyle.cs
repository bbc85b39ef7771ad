namespace Capture.App.UI;

/// <summary>四角・楕円の塗り。Soft は線の色を淡く（不透明度 60）、Solid は線の色で塗る。</summary>
internal enum FillStyle { None, Soft, Solid }
