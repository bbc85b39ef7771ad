/*
 * Asks the user for a target folder, then writes each capture whose image file exists, either
 * copying the stored file or re-encoding it to JPEG or PNG according to the export settings. I/O,
 * access and GDI errors on a file are counted instead of thrown, and one warning reports the total
 * before the folder is opened.
 */
using Capture.App.Core;
using Capture.Data;
using Capture.Workflow;

namespace Capture.App.UI;

/// <summary>
/// 複数キャプチャの一括書き出し。タイムラインの CreatedAt 順にフォルダへ書き出し、命名テンプレートで名前を、
/// 同名がある時は重複回避する。
/// </summary>
internal static class ExportDialog
{
    public static void Run(AppController app, IReadOnlyList<CaptureRow> rows, IWin32Window? owner)
    {
        if (rows.Count == 0) return;
        using var dlg = new FolderBrowserDialog { Description = $"{rows.Count} 件を書き出すフォルダ", UseDescriptionForTitle = true, ShowNewFolderButton = true };
        if (dlg.ShowDialog(owner) != DialogResult.OK) return;

        var settings = app.Services.Settings.Export;
        string ext = settings.Format == ExportFormat.Jpeg ? ".jpg" : ".png";
        int seq = 0, ok = 0, failed = 0;
        foreach (var row in rows.OrderBy(r => r.CreatedAt))
        {
            string? path = row.ImagePath ?? EditorForm.FallbackPath(row);
            if (path == null || !System.IO.File.Exists(path)) { failed++; continue; }
            // seq only advances for rows whose source exists, so names stay consecutive: if the
            // second of three rows is missing, the third gets seq 2.
            seq++;
            string baseName = ExportNaming.Format(settings.NamingTemplate, new ExportNaming.Fields(row.CreatedAt.LocalDateTime, seq, CaptureTitles.ForExport(row.Title, row.Kind), row.SourceApp));
            // Original keeps the stored file's own extension.
            string dest = ExportNaming.MakeUnique(dlg.SelectedPath, baseName, settings.Format == ExportFormat.Original ? System.IO.Path.GetExtension(path) : ext, null);
            try
            {
                // overwrite: false makes the copy throw IOException, counted as a failure, if dest
                // exists by then.
                if (settings.Format == ExportFormat.Original) System.IO.File.Copy(path, dest, overwrite: false);
                else
                {
                    // The using disposes each bitmap before the next row is loaded.
                    using var bmp = ImageConvert.ToBitmap(ImageConvert.Load(path));
                    if (settings.Format == ExportFormat.Jpeg) ImageConvert.SaveJpeg(bmp, dest, settings.JpegQuality);
                    else bmp.Save(dest, System.Drawing.Imaging.ImageFormat.Png);
                }
                ok++;
            }
            catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException or System.Runtime.InteropServices.ExternalException)
            {
                failed++; AppLog.Warn("export", "書き出しに失敗: " + ex.GetType().Name);
            }
        }
        // The denominator is every requested row, including ones skipped for a missing file.
        AppLog.Info("export", $"書き出し {ok}/{rows.Count}");
        if (failed > 0) MessageBox.Show(owner, $"{failed} 件は書き出せませんでした（ファイルが見つからない・使用中など）。", "書き出し", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        Shell.OpenFolder(dlg.SelectedPath);
    }
}
