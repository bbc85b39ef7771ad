/*
 * Checks how StepRecorder.AppDisplayName turns a process name into the name used in the guide
 * title: known names are mapped, ApplicationFrameHost gives "" and an unknown name passes through
 * unchanged.
 */
using Capture.App.Core;
using Xunit;

namespace Capture.Tests.App;

public class StepRecorderTests
{
    /// <summary>手順書の題（「{アプリ}の操作手順」）に使う名前。"" は題に使わない。</summary>
    [Theory]
    [InlineData("EXCEL", "Excel")]
    [InlineData("olk", "Outlook")]
    [InlineData("ApplicationFrameHost", "")]
    [InlineData("xterm", "xterm")]
    public void App_names_for_the_guide_title(string process, string shown)
        => Assert.Equal(shown, StepRecorder.AppDisplayName(process));
}
