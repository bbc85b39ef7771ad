namespace Capture.App.UI;

/// <summary>ボタンの種類（色）。Primary は主な操作、Ghost は地の色のまま、Danger は消す操作。</summary>
internal enum ButtonKind { Primary, Secondary, Ghost, Danger }
