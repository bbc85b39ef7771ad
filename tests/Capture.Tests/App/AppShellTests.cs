/*
 * Tests of the app's non-UI parts, each in a fresh temporary folder made by the constructor and
 * deleted by Dispose. They cover saving and loading settings through SettingsStore, including a
 * corrupt file that is kept in place until it goes. AppLog's log and perf CSV are checked for a
 * masked profile folder. ThumbnailCache is checked to make thumbnails in the background, keep them
 * on disk and drop them when a row changes version.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Capture.App.Core;
using Capture.Data;
using Capture.Domain;
using Capture.Workflow;
using Xunit;

namespace Capture.Tests.App;

public class AppShellTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "capture-app-" + Guid.NewGuid().ToString("N"));

    public AppShellTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Settings_are_saved_and_read_back()
    {
        var first = SettingsStore.Load(_dir);
        // With no file present yet, loading gives defaults and no notice.
        Assert.Null(first.Notice);
        var saved = SettingsStore.Update(_dir, first.Settings, s => s with
        {
            DelaySeconds = 90,
            RegionPresets = [new RegionPreset("見積書", new RegionRect(1, 2, 30, 40))],
            Hotkeys = new() { [HotkeyAction.Capture] = "Ctrl+Shift+S" },
        }, protectExistingFile: false);
        Assert.True(saved.Saved);

        var again = SettingsStore.Load(_dir).Settings;
        // The 90 written is read back as 60, so the store keeps DelaySeconds at most 60.
        Assert.Equal(60, again.DelaySeconds);
        Assert.Equal("見積書", Assert.Single(again.RegionPresets).Name);
        Assert.Equal("Ctrl+Shift+S", again.Hotkeys[HotkeyAction.Capture]);
    }

    [Fact]
    public void An_unreadable_settings_file_is_left_in_place_until_it_is_gone()
    {
        var path = Path.Combine(_dir, SettingsStore.FileName);
        File.WriteAllText(path, "{ broken");
        var loaded = SettingsStore.Load(_dir);
        Assert.Equal(SettingsLoadProblem.Corrupt, loaded.Problem);
        Assert.True(loaded.FileLeftInPlace);
        Assert.NotNull(loaded.Notice);

        // While the corrupt file remains, nothing is written, yet the returned settings carry the
        // new value of 9.
        var kept = SettingsStore.Update(_dir, loaded.Settings, s => s with { DelaySeconds = 9 }, protectExistingFile: true);
        Assert.Equal((false, true, 9), (kept.Saved, kept.StillProtecting, kept.Settings.DelaySeconds));
        Assert.Equal("{ broken", File.ReadAllText(path));

        File.Delete(path);
        // With the corrupt file gone, even an unchanged update writes the carried value of 9.
        var written = SettingsStore.Update(_dir, kept.Settings, s => s, protectExistingFile: true);
        Assert.Equal((true, false), (written.Saved, written.StillProtecting));
        Assert.Equal(9, SettingsStore.Load(_dir).Settings.DelaySeconds);
    }

    [Fact]
    public void Log_and_perf_csv_hide_the_profile_folder()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        AppLog.Initialize(_dir);
        // The profile is written in upper case, so the masking has to match regardless of case.
        AppLog.Info("test", "保存先=" + Path.Combine(profile.ToUpperInvariant(), "capture"));
        AppLog.Perf("test", 1.5, $"file=\"{profile}\"");

        var log = File.ReadAllText(Directory.GetFiles(_dir, "app-*.log").Single());
        var perf = File.ReadAllLines(Directory.GetFiles(_dir, "perf-*.csv").Single());
        Assert.Contains("保存先=" + Path.Combine("%USERPROFILE%", "capture"), log);
        // The CSV may begin with a byte order mark, which is stripped before the header is
        // compared.
        Assert.Equal("time,operation,ms,detail", perf[0].TrimStart('\uFEFF'));
        // CSV quoting: the field is wrapped in quotes and each quote inside it is doubled.
        Assert.EndsWith(",test,1.5,\"file=\"\"%USERPROFILE%\"\"\"", perf[1]);
    }

    [Fact]
    public void Thumbnails_are_made_in_the_background_kept_on_disk_and_dropped_for_a_new_version()
    {
        var image = Path.Combine(_dir, "shot.png");
        using (var bmp = new Bitmap(1600, 400)) bmp.Save(image, ImageFormat.Png);
        var row = new CaptureRow(1, CaptureId.New(DateTimeOffset.Now), DateTimeOffset.Now, CaptureKind.Region, null, null, null, null,
            1600, 400, null, false, 1, "ok", Classification.Normal, null, Guid.Empty, null, null, 1, _dir, "", "shot.png", 0);
        var thumbs = Path.Combine(_dir, "thumbs");
        using var cache = new ThumbnailCache(thumbs);
        using var ready = new ManualResetEventSlim();
        // Ready passes a key, so the handler waits only for this row's thumbnail.
        cache.Ready += key => { if (key == ThumbnailCache.KeyOf(row)) ready.Set(); };

        // The first Get finds nothing on disk, returns null and starts the background work.
        Assert.Null(cache.Get(row, image));
        Assert.True(ready.Wait(TimeSpan.FromSeconds(20)));
        var thumb = cache.Get(row, image);
        // 1600 by 400 becomes 320 by 80: both sides are scaled by 0.2, which keeps the 4 to 1
        // shape.
        Assert.Equal((320, 80), (thumb!.Width, thumb.Height));
        Assert.Single(Directory.GetFiles(thumbs, "*.png"));

        // Invalidate removes the thumbnail file from disk as well.
        cache.Invalidate(row);
        Assert.Empty(Directory.GetFiles(thumbs, "*.png"));
        // The key includes the version, so a new version of the row needs a new thumbnail.
        Assert.NotEqual(ThumbnailCache.KeyOf(row), ThumbnailCache.KeyOf(row with { CurrentVersion = 2 }));
    }
}
