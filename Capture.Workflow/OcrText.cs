namespace Capture.Workflow;

public static class OcrText
{
    /// <summary>かな・漢字・和文の記号・全角形か（語と語の間に空白を入れない文字）。</summary>
    public static bool IsCjk(char c) => c is >= '\u3000' and <= '\u30FF' or >= '\u31F0' and <= '\u31FF'
        or >= '\u3400' and <= '\u4DBF' or >= '\u4E00' and <= '\u9FFF' or >= '\uF900' and <= '\uFAFF' or >= '\uFF00' and <= '\uFFEF';
}
