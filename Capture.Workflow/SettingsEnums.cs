namespace Capture.Workflow;

public enum ThemePreference { System, Light, Dark }

/// <summary>撮影の後にすること。</summary>
public enum AfterCaptureAction { ShowPreview, OpenEditor, Silent }

/// <summary>書き出しの形式。Original は保存してある原本をそのまま写す。</summary>
public enum ExportFormat { Png, Jpeg, Original }

/// <summary>設定ファイルを読めなかった理由。</summary>
public enum SettingsLoadProblem { None, Unreadable, Corrupt, NewerSchema }
