namespace Capture.Workflow;

/// <summary>手順の操作の種類。TypePhrase は［画面を追加］で足した、クリックのない手順。</summary>
public enum StepAction { Click, DoubleClick, RightClick, Drag, TypePhrase }

public enum StepMouseButton { Left, Right }
