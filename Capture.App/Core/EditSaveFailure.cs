namespace Capture.App.Core;

/// <summary>版の保存がどこで止まったか。None は保存できたこと。</summary>
internal enum EditSaveFailure { None, NotInPlace, BadFileName, NoRoot, DbFailed, Error }
