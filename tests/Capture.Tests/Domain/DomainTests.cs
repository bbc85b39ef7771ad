/*
 * Checks the domain's value rules: random project and device codes, capture ids, capture file
 * names, the folder layout and which classifications need the protected root. Each value must
 * round-trip through its text or byte form and refuse near-miss spellings, so a name read from
 * disk maps back to exactly one value.
 */
using Capture.Domain;
using Xunit;

namespace Capture.Tests.Domain;

public class DomainTests
{
    [Fact]
    public void Codes_are_valid_and_avoid_the_reserved_project_code()
    {
        // Codes are random, so 200 draws give the validity and reserved-code checks a fair sample.
        for (int i = 0; i < 200; i++)
        {
            var p = CrockfordCode.NewProjectCode();
            Assert.True(CrockfordCode.IsValidProjectCode(p));
            Assert.NotEqual(CrockfordCode.UnclassifiedProjectCode, p);
            Assert.True(CrockfordCode.IsValidDeviceCode(CrockfordCode.NewDeviceCode()));
        }
        Assert.False(CrockfordCode.IsValidDeviceCode("AB1I"));
        Assert.False(CrockfordCode.IsValidDeviceCode("ab12"));
    }

    [Fact]
    public void Capture_id_keeps_time_and_bytes()
    {
        var at = new DateTimeOffset(2026, 3, 4, 5, 6, 7, 890, TimeSpan.Zero);
        var id = CaptureId.New(at);
        // The timestamp survives to the millisecond, 890 here.
        Assert.Equal(at, id.Timestamp);
        Assert.Equal(id, CaptureId.FromBytes(id.ToBytes()));
        Assert.True(CaptureId.TryParseFileToken(id.ToFileToken(), out var back) && back == id);
        // File tokens are case-sensitive: the upper-cased token is refused.
        Assert.False(CaptureId.TryParseFileToken(id.ToFileToken().ToUpperInvariant(), out _));
        // A random version 4 Guid has the same length and hex digits as a token but is still
        // refused.
        Assert.False(CaptureId.TryParseFileToken(Guid.NewGuid().ToString("N"), out _)); // 版4
    }

    [Fact]
    public void File_names_build_and_parse_back()
    {
        var id = CaptureId.New(DateTimeOffset.UtcNow);
        var name = CaptureFileName.ForImage(new DateTime(2026, 1, 2, 3, 4, 5, 678), CaptureKind.Full, "AB12", "00000", id);
        // The milliseconds, 678, don't appear: the name holds date and time to the second, the
        // kind code FUL, the device code, the project code and the token.
        Assert.Equal($"20260102-030405_FUL_AB12_00000_{id.ToFileToken()}.png", name.ToString());
        var v3 = name.WithVersion(3).ToEditDoc();
        Assert.True(CaptureFileName.TryParse(v3.ToString(), out var parsed));
        Assert.Equal(v3, parsed);
        Assert.Equal(FileRole.EditDoc, parsed!.Role);
        // "0000I" contains I, which no valid code may hold.
        Assert.Throws<ArgumentException>(() => name.WithProject("0000I"));
        Assert.Throws<ArgumentException>(() => CaptureFileName.ForImage(DateTime.Now, CaptureKind.Region, "AB12", "00000", id, 1, "p.ng"));
    }

    [Theory]
    [InlineData("_v1.png")]
    [InlineData("_v02.png")]
    [InlineData(".PNG")]
    [InlineData("_XYZ")]
    public void File_names_reject_other_spellings(string tail)
    {
        var token = CaptureId.New(DateTimeOffset.UtcNow).ToFileToken();
        // The _XYZ case keeps a normal tail but uses February 30, an impossible date; the other
        // tails add an explicit version 1, a zero-padded version or an upper-case extension.
        var text = tail == "_XYZ" ? $"20260230-000000_RGN_AB12_00000_{token}.png" : $"20260102-030405_RGN_AB12_00000_{token}{tail}";
        Assert.False(CaptureFileName.TryParse(text, out _));
    }

    [Fact]
    public void Layout_paths_follow_the_naming_rules()
    {
        Assert.Equal(CaptureLayout.UnclassifiedFolderName, CaptureLayout.ProjectFolderName("何でも", CrockfordCode.UnclassifiedProjectCode));
        // The colon and the tab are removed and the rest is joined to the code with an underscore.
        Assert.Equal("営業資料_AB123", CaptureLayout.ProjectFolderName("営業:資料\t", "AB123"));
        // A name of only spaces and dots leaves nothing usable, so 無題 is used.
        Assert.Equal("無題_AB123", CaptureLayout.ProjectFolderName(" ..", "AB123"));
        // Names are cut to 20 characters before the code is added.
        Assert.Equal(new string('あ', 20) + "_AB123", CaptureLayout.ProjectFolderName(new string('あ', 25), "AB123"));
        Assert.Throws<ArgumentException>(() => CaptureLayout.ProjectFolderName("x", "ab123"));
        // Only the year and the two-digit month form the path; the day is not used.
        Assert.Equal(Path.Combine("2026", "03", "x_AB123"), CaptureLayout.RelativeDirectory(new DateTime(2026, 3, 9), "x_AB123"));
    }

    [Fact]
    public void Only_protected_classes_need_the_protected_root()
    {
        Assert.False(Classification.Normal.RequiresProtectedRoot());
        Assert.True(Classification.Confidential.RequiresProtectedRoot());
        Assert.True(Classification.IdentityDocument.RequiresProtectedRoot());
    }
}
