/*
 * Adds two commands to T-FLEX: one exports the active document to a .midaNex archive, the other
 * launches the external viewer. OnCreateTools draws four icons, registers both commands, and tries
 * to place them on a toolbar, a main-bar panel and a ribbon group. Each placement attempt is
 * isolated. OnCommand runs an export in a fixed order: settings dialog, progress window, adapter
 * with gltfjsx runner and ExportPipeline, then result reporting and an optional viewer launch. The
 * export runs synchronously inside the command call, and the progress window repaints through its
 * Apply.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using MidaNex.Core.Adapters;
using MidaNex.Core.Models;
using MidaNex.Core.Pipeline;
using TFlex;
using TFlex.Model;

namespace MidaNex.TFlex.Addin
{
    public static class PluginIds
    {
        public static readonly Guid Id = new Guid("A3C1E2F0-7B21-4D55-9E10-10C1CF100001");
    }

    public sealed class MidaNexPlugin : Plugin
    {
        /// <summary>
        /// Command ids are shared by RegisterCommand, the toolbar, panel and ribbon setup, and the
        /// dispatch in OnCommand.
        /// </summary>
        private const int CmdExport = 1;
        private const int CmdOpenViewer = 2;
        /// <summary>
        /// Icons are held for the plugin's lifetime after being passed to RegisterCommand.
        /// </summary>
        private Icon _iconExportSmall;
        private Icon _iconExportLarge;
        private Icon _iconViewerSmall;
        private Icon _iconViewerLarge;

        /// <summary>
        /// Frees the native icon handle that Bitmap.GetHicon allocates in CreateBrandIcon.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);

        public MidaNexPlugin(PluginFactory factory)
            : base(factory)
        {
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();
        }

        protected override void OnCreateTools()
        {
            base.OnCreateTools();

            _iconExportSmall = CreateBrandIcon(16, exportGlyph: true);
            _iconExportLarge = CreateBrandIcon(32, exportGlyph: true);
            _iconViewerSmall = CreateBrandIcon(16, exportGlyph: false);
            _iconViewerLarge = CreateBrandIcon(32, exportGlyph: false);

            // Commands are registered before any toolbar, panel or ribbon refers to their ids.
            RegisterCommand(CmdExport, "Export to MidaNex...", _iconExportSmall, _iconExportLarge);
            RegisterCommand(CmdOpenViewer, "Open MidaNex Viewer", _iconViewerSmall, _iconViewerLarge);

            // Each surface has its own try block and failures are swallowed, so one unsupported
            // placement doesn't stop the others.
            try
            {
                CreateToolbar("MidaNex", new[] { CmdExport, CmdOpenViewer }, true);
            }
            catch { }

            try
            {
                CreateMainBarPanel("MidaNex", new[] { CmdExport, CmdOpenViewer }, PluginIds.Id, true);
            }
            catch { }

            try
            {
                var midaNexGroup = global::TFlex.RibbonBar.ApplicationsTab.AddGroup("MidaNex");
                midaNexGroup.AddButton(CmdExport, this);
                midaNexGroup.AddButton(CmdOpenViewer, this);
            }
            catch { }

            try
            {
                // A document already open at this point is attached to the plugin explicitly.
                if (global::TFlex.Application.ActiveDocument != null)
                    global::TFlex.Application.ActiveDocument.AttachPlugin(this);
            }
            catch { }
        }

        protected override void OnCommand(Document document, int id)
        {
            // The viewer command needs no document, so it is handled before the null check.
            if (id == CmdOpenViewer)
            {
                LaunchViewer(null);
                return;
            }
            if (id != CmdExport)
                return;

            if (document == null)
            {
                MessageBox.Show("Нет активного документа.", "MidaNex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A null FileName falls back to "Model". For example, "C:\Work\Shaft.grb" gives
            // "Shaft" and a suggested Shaft.midaNex in the user's Personal folder.
            var title = Path.GetFileNameWithoutExtension(document.FileName ?? "Model");
            var suggested = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                title + ".midaNex");

            ExportOptions opts;
            using (var settings = new ExportSettingsForm(title, suggested))
            {
                // A cancelled dialog or missing options ends the command with nothing exported.
                if (settings.ShowDialog() != DialogResult.OK || settings.ResultOptions == null)
                    return;
                opts = settings.ResultOptions;
                // Replaces the title the dialog took from the chosen file name with the document's
                // name.
                opts.Title = title;
            }

            using (var progressForm = new ExportProgressForm())
            {
                // Show rather than ShowDialog, so this method continues and runs the export while
                // the window stays up.
                progressForm.Show();
                // Starts at 1% with the chosen preset in the detail line, then pumps messages so
                // the window is painted before the export begins.
                progressForm.Apply(new ExportProgress { Percent = 1, Stage = "Старт экспорта", Detail = "LOD: " + opts.Lod });
                System.Windows.Forms.Application.DoEvents();

                // The form takes each report directly on this thread, so Apply repaints it while
                // the export runs.
                IProgress<ExportProgress> progress = progressForm;
                var adapter = new TFlexCadAdapter(document);
                // The runner is looked for only under the install root.
                var runner = GltfJsxLocator.CreateRunner(new[]
                {
                    ToolPaths.InstallRoot
                });
                var pipe = new ExportPipeline(
                    adapter,
                    runner,
                    ToolPaths.LoadPreviewAsset);

                ExportResult result;
                // The finally block closes the progress window even if Run throws. The exception
                // then leaves OnCommand.
                try
                {
                    result = pipe.Run(opts, progress);
                }
                finally
                {
                    progressForm.Close();
                }

                if (!result.Success)
                {
                    MessageBox.Show(
                        result.ErrorSummary ?? "Ошибка экспорта",
                        "MidaNex",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                var msg = "Экспорт завершён:\n" + result.ArchivePath + "\nКачество: " + opts.Lod;
                // Warnings are appended one per line after a blank line.
                if (result.Warnings.Count > 0)
                    msg += "\n\nПредупреждения:\n" + string.Join("\n", result.Warnings);

                // With OpenInViewer checked, the viewer opens at once and the summary is not
                // shown.
                if (opts.OpenInViewer)
                {
                    LaunchViewer(result.ArchivePath);
                    return;
                }

                // Otherwise the user is asked. Answering No shows the same summary again without
                // the question.
                if (MessageBox.Show(
                        msg + "\n\nОткрыть в MidaNex Viewer?",
                        "MidaNex",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    LaunchViewer(result.ArchivePath);
                }
                else
                {
                    MessageBox.Show(msg, "MidaNex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// A null path starts the viewer with no file. A given path is wrapped in quotes so spaces
        /// in it stay one argument.
        /// </summary>
        private static void LaunchViewer(string archivePath)
        {
            var viewerExe = ToolPaths.ViewerExe;
            if (!File.Exists(viewerExe))
            {
                MessageBox.Show(
                    "MidaNex Viewer не найден.\nУстановите MidaNex CAD Desktop.",
                    "MidaNex",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            var args = string.IsNullOrEmpty(archivePath) ? "" : "\"" + archivePath + "\"";
            var psi = new ProcessStartInfo
            {
                FileName = viewerExe,
                Arguments = args,
                UseShellExecute = true
            };
            Process.Start(psi);
        }

        /// <summary>
        /// Draws a filled circle with a white arrow (export) or an eye (viewer) on a transparent
        /// bitmap and turns it into an Icon. Sizes used here are 16 and 32 pixels.
        /// </summary>
        private static Icon CreateBrandIcon(int size, bool exportGlyph)
        {
            using (var bmp = new Bitmap(size, size))
            using (var gfx = Graphics.FromImage(bmp))
            {
                gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                gfx.Clear(Color.Transparent);
                using (var bg = new SolidBrush(Color.FromArgb(3, 105, 161)))
                    gfx.FillEllipse(bg, 1, 1, size - 3, size - 3);
                // Pen width scales with size: 1.6 at 16 px and 3.2 at 32 px, never below 1.
                using (var pen = new Pen(Color.White, Math.Max(1f, size / 10f)))
                {
                    if (exportGlyph)
                    {
                        // At 32 px the shaft runs from (8.96, 23.04) to (23.04, 8.96). The two
                        // head strokes go left to x=12.672 and down to y=10.368 from the top-right
                        // end.
                        float m = size * 0.28f;
                        float end = size * 0.72f;
                        gfx.DrawLine(pen, m, end, end, m);
                        gfx.DrawLine(pen, end * 0.55f, m, end, m);
                        gfx.DrawLine(pen, end, m, end, end * 0.45f);
                    }
                    else
                    {
                        // Viewer: eye glyph.
                        float cx = size / 2f;
                        float cy = size / 2f;
                        float rx = size * 0.28f;
                        float ry = size * 0.18f;
                        gfx.DrawEllipse(pen, cx - rx, cy - ry, rx * 2, ry * 2);
                        gfx.FillEllipse(Brushes.White, cx - size * 0.08f, cy - size * 0.08f, size * 0.16f, size * 0.16f);
                    }
                }

                // Icon.FromHandle does not take ownership of the handle from GetHicon. The icon is
                // therefore cloned into a managed copy, and the native handle is destroyed in
                // finally.
                IntPtr hIcon = bmp.GetHicon();
                try
                {
                    using (var icon = Icon.FromHandle(hIcon))
                        return (Icon)icon.Clone();
                }
                finally
                {
                    DestroyIcon(hIcon);
                }
            }
        }
    }
}
