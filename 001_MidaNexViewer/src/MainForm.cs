/*
 * Shows .midaNex archives in a window that hosts a WebView2 browser. An archive can come from the
 * Open button, a drop, the first command-line argument or a freshly exported demo; each path ends
 * in OpenArchiveAsync. That method deletes the previous extraction, extracts the archive to a new
 * folder and copies the app's preview assets into it. It then serves the folder through a
 * LocalStaticServer and navigates the browser to the preview entry. WebView2 setup is shared
 * through one cached task and a semaphore. SetBusy brackets each long operation, and closing the
 * form deletes the extraction, stops the server and disposes the browser.
 */
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MidaNex.Core.Adapters;
using MidaNex.Core.Archive;
using MidaNex.Core.Models;
using MidaNex.Core.Pipeline;
using MaterialSurface;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MidaNex.Viewer;

public sealed class MainForm : Form
{
    private readonly MaterialCard _headerCard;
    private readonly Label _brandLabel;
    private readonly Label _brandMark;
    private readonly ContainedButton _btnOpen;
    private readonly OutlinedButton _btnDemo;
    private readonly TextButton _btnAbout;
    private readonly Label _statusLabel;
    private readonly MaterialProgressbar _progress;
    private readonly Panel _viewportShell;
    private readonly Panel _viewportHost;
    private readonly WebView2 _webView;

    /// <summary>
    /// _server and _extractDir go together: the server serves that folder, both are set in
    /// OpenArchiveAsync, and CleanupExtract clears both.
    /// </summary>
    private LocalStaticServer? _server;
    private string? _extractDir;
    private CoreWebView2Environment? _webViewEnvironment;
    /// <summary>
    /// Caches the first initialization task, so later callers await the same work. If it faults, it
    /// stays cached and later awaits rethrow its exception.
    /// </summary>
    private Task? _webViewInitTask;
    /// <summary>
    /// Allows one initialization at a time.
    /// </summary>
    private readonly SemaphoreSlim _webViewInitLock = new(1, 1);

    public MainForm()
    {
        Text = "MidaNex Viewer";
        MinimumSize = new Size(900, 560);
        Size = new Size(1120, 720);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = MidaNexTheme.Background;
        Font = MidaNexTheme.UiFont;
        // Enables the DragEnter and DragDrop handlers below.
        AllowDrop = true;
        DoubleBuffered = true;

        try
        {
            // The icon is taken from the executable; if that fails, the default form icon stays.
            var ico = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (ico != null)
            {
                Icon = ico;
            }
        }
        catch
        {
            // ignore
        }

        _headerCard = new MaterialCard
        {
            Dock = DockStyle.Top,
            Height = 78,
            CardColor = MidaNexTheme.Surface,
            Style = MaterialCard.CardStyle.Flat,
            Radius = 0,
            ShawdowDepth = 1,
            Padding = new Padding(16, 10, 16, 10),
            Margin = new Padding(0),
        };

        // The label has no text; its logo is drawn by BrandMark_Paint.
        _brandMark = new Label
        {
            AutoSize = false,
            Size = new Size(28, 28),
            Location = new Point(20, 22),
            Text = "",
            BackColor = Color.Transparent,
        };
        _brandMark.Paint += BrandMark_Paint;

        _brandLabel = new Label
        {
            AutoSize = true,
            Text = "MidaNex",
            Font = MidaNexTheme.BrandFont,
            ForeColor = MidaNexTheme.Primary,
            Location = new Point(54, 14),
            BackColor = Color.Transparent,
        };

        var tagline = new Label
        {
            AutoSize = true,
            Text = "Geometry archive viewer",
            Font = MidaNexTheme.StatusFont,
            ForeColor = MidaNexTheme.Muted,
            Location = new Point(54, 38),
            BackColor = Color.Transparent,
        };

        _btnOpen = new ContainedButton
        {
            Text = "Open…",
            Size = new Size(118, 44),
            Location = new Point(260, 14),
            PrimaryColor = MidaNexTheme.Cta,
            ForeColor = Color.White,
            Font = MidaNexTheme.UiFontBold,
            Radius = 8,
            ShawdowDepth = 2,
            EffectType = ET.Ripple,
            Cursor = Cursors.Hand,
        };
        // OpenArchiveAsync and ExportDemoAsync report their own errors in a dialog, so these async
        // handlers do not surface exceptions from them.
        _btnOpen.Click += async (_, _) => await OpenClickAsync();

        _btnDemo = new OutlinedButton
        {
            Text = "Export demo",
            Size = new Size(140, 44),
            Location = new Point(382, 14),
            PrimaryColor = MidaNexTheme.Cta,
            ForeColor = MidaNexTheme.Cta,
            Font = MidaNexTheme.UiFontBold,
            Radius = 8,
            Cursor = Cursors.Hand,
        };
        _btnDemo.Click += async (_, _) => await ExportDemoAsync();

        _btnAbout = new TextButton
        {
            Text = "About",
            Size = new Size(88, 40),
            Location = new Point(528, 16),
            PrimaryColor = MidaNexTheme.Cta,
            ForeColor = MidaNexTheme.Cta,
            Font = MidaNexTheme.UiFontBold,
            Cursor = Cursors.Hand,
        };
        _btnAbout.Click += (_, _) =>
        {
            // The file version comes from the assembly name, with a literal fallback. The
            // displayed version prefers the informational version attribute and falls back to the
            // file version.
            var fileVer = typeof(MainForm).Assembly.GetName().Version?.ToString() ?? "1.0.9";
            var displayVer = typeof(MainForm).Assembly
                                 .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                                 .OfType<AssemblyInformationalVersionAttribute>()
                                 .FirstOrDefault()?.InformationalVersion ?? fileVer;
            Dialog.Show(this,
                $"MidaNex CAD Desktop  v{displayVer}\n" +
                $"Файл: MidaNex.Viewer.exe  ({fileVer})\n\n" +
                "Просмотрщик архивов .midaNex\n" +
                "Стиль UI: MidaNex + MaterialSurface",
                "MidaNex Viewer",
                Buttons.OK,
                true);
        };

        _statusLabel = new Label
        {
            AutoSize = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            TextAlign = System.Drawing.ContentAlignment.MiddleRight,
            Text = "Open a .midaNex archive",
            Font = MidaNexTheme.StatusFont,
            ForeColor = MidaNexTheme.Muted,
            BackColor = Color.Transparent,
            Size = new Size(340, 40),
            Location = new Point(Width - 380, 16),
        };

        // Stays hidden until SetBusy shows it.
        _progress = new MaterialProgressbar
        {
            Dock = DockStyle.Bottom,
            Height = 4,
            Visible = false,
            PrimaryColor = MidaNexTheme.Cta,
            IsIndetermine = false,
        };

        _headerCard.Controls.Add(_brandMark);
        _headerCard.Controls.Add(_brandLabel);
        _headerCard.Controls.Add(tagline);
        _headerCard.Controls.Add(_btnOpen);
        _headerCard.Controls.Add(_btnDemo);
        _headerCard.Controls.Add(_btnAbout);
        _headerCard.Controls.Add(_statusLabel);
        _headerCard.Controls.Add(_progress);

        _viewportShell = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16, 8, 16, 16),
            BackColor = MidaNexTheme.Background,
        };

        _viewportHost = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = MidaNexTheme.Surface,
            Padding = new Padding(1),
            BorderStyle = BorderStyle.FixedSingle,
        };

        _webView = new WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = MidaNexTheme.Background,
            CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = GetWebViewUserDataFolder(),
            },
        };

        _viewportHost.Controls.Add(_webView);
        _viewportShell.Controls.Add(_viewportHost);

        // The Fill panel is added before the Top header because WinForms docks controls from the
        // end of the collection first. The header takes its strip, and the viewport fills what is
        // left.
        Controls.Add(_viewportShell);
        Controls.Add(_headerCard);

        Resize += (_, _) =>
        {
            // The x position is clamped so the label never moves left over the buttons, which end
            // at 616. Client width 1104 gives 744; width 884 gives 524, raised to 640.
            _statusLabel.Location = new Point(Math.Max(640, ClientSize.Width - 360), 16);
        };
        // Places the status label now that the header card is docked to its full width; the label's
        // first position was taken against the card's default size.
        OnResize(EventArgs.Empty);

        DragEnter += (_, e) =>
        {
            // Only file drops are accepted; any other data shows the no-drop cursor.
            e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true
                ? DragDropEffects.Copy
                : DragDropEffects.None;
        };

        DragDrop += async (_, e) =>
        {
            // Drops that carry no file list are ignored.
            if (e.Data?.GetData(DataFormats.FileDrop) is not string[] paths)
            {
                return;
            }

            // Only the first dropped file with the .midaNex extension is opened; other files are
            // ignored.
            var file = paths.FirstOrDefault(p => p.EndsWith(".midaNex", StringComparison.OrdinalIgnoreCase));
            if (file != null)
            {
                await OpenArchiveAsync(file);
            }
        };

        Shown += async (_, _) =>
        {
            try
            {
                // The browser is made ready first, so the first navigation has a CoreWebView2.
                // Index 1 is checked because element 0 of GetCommandLineArgs is the program
                // itself.
                await EnsureWebViewReadyAsync();
                var cliArgs = Environment.GetCommandLineArgs();
                if (cliArgs.Length > 1 && File.Exists(cliArgs[1]) &&
                    cliArgs[1].EndsWith(".midaNex", StringComparison.OrdinalIgnoreCase))
                {
                    await OpenArchiveAsync(cliArgs[1]);
                }
                else
                {
                    ShowWelcome();
                }
            }
            catch (Exception ex)
            {
                // If setup fails, no archive or welcome page is shown; the status and a dialog
                // report the error.
                _statusLabel.Text = "WebView2 error";
                Dialog.Show(
                    this,
                    "Не удалось инициализировать WebView2.\n\n" + ex.Message +
                    "\n\nЗакройте другие окна MidaNex Viewer и убедитесь, что установлен WebView2 Runtime.",
                    "MidaNex Viewer",
                    Buttons.OK,
                    true);
            }
        };

        // Cleanup runs once the window has closed.
        FormClosed += (_, _) => Cleanup();
    }

    /// <summary>
    /// The suffix is appended to the folder name, for example "WebView2_pid1234". The folder is
    /// created so it exists before WebView2 uses it.
    /// </summary>
    private static string GetWebViewUserDataFolder(string? suffix = null)
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MidaNex",
            "CadDesktop",
            "WebView2" + suffix);
        Directory.CreateDirectory(root);
        return root;
    }

    /// <summary>
    /// This is the fast path once the browser exists. Otherwise the first caller starts
    /// InitWebViewCoreAsync, and a caller arriving while it runs awaits the same task.
    /// </summary>
    private async Task EnsureWebViewReadyAsync()
    {
        if (_webView.CoreWebView2 != null)
        {
            return;
        }

        if (_webViewInitTask != null)
        {
            await _webViewInitTask;
            return;
        }

        _webViewInitTask = InitWebViewCoreAsync();
        await _webViewInitTask;
    }

    private async Task InitWebViewCoreAsync()
    {
        await _webViewInitLock.WaitAsync();
        try
        {
            // This is checked again after taking the lock, because a previous holder may have
            // finished initialization.
            if (_webView.CoreWebView2 != null)
            {
                return;
            }

            // Ensure host HWND exists before creating the WebView controller.
            if (!_webView.IsHandleCreated)
            {
                // Reading Handle forces the window handle to be created.
                _ = _webView.Handle;
            }

            Exception? last = null;
            var userData = GetWebViewUserDataFolder();
            // The shared folder is tried first. Only if every attempt on it fails is a second
            // folder named with this process id tried.
            string[] attempts =
            {
                userData,
                GetWebViewUserDataFolder("_pid" + System.Diagnostics.Process.GetCurrentProcess().Id),
            };

            foreach (var user in attempts)
            {
                // Each folder gets up to 4 attempts, 8 in all. The delays are 150, 300, 450 and
                // 600 ms, so 1.5 s per folder.
                for (var attempt = 0; attempt < 4; attempt++)
                {
                    try
                    {
                        _webViewEnvironment = await CoreWebView2Environment.CreateAsync(
                            null,
                            user,
                            options: null);

                        await _webView.EnsureCoreWebView2Async(_webViewEnvironment);
                        return;
                    }
                    catch (COMException ex) when (
                        unchecked((uint)ex.HResult) == 0x80070005u || // E_ACCESSDENIED
                        unchecked((uint)ex.HResult) == 0x800700AAu || // ERROR_BUSY
                        unchecked((uint)ex.HResult) == 0x8007139Fu)   // ERROR_INVALID_STATE
                    {
                        last = ex;
                        await Task.Delay(150 * (attempt + 1));
                    }
                    catch (Exception ex)
                    {
                        last = ex;
                        await Task.Delay(150 * (attempt + 1));
                    }
                }
            }

            // After all eight attempts fail, the last error is rethrown. The generic message is
            // used only when none was recorded.
            throw last ?? new InvalidOperationException("WebView2 initialization failed");
        }
        finally
        {
            // The release sits in finally, so a failed initialization does not leave the lock
            // held.
            _webViewInitLock.Release();
        }
    }

    private void BrandMark_Paint(object? sender, PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(MidaNexTheme.Cta, 1.8f);
        using var fill = new SolidBrush(MidaNexTheme.Cta);
        // Draws inside the 28×28 label: a 24 px circle inset by 2, three 6 px dots, and two lines
        // from the top dot toward the lower two.
        var r = new Rectangle(2, 2, 24, 24);
        e.Graphics.DrawEllipse(pen, r);
        e.Graphics.FillEllipse(fill, 10, 4, 6, 6);
        e.Graphics.FillEllipse(fill, 5, 16, 6, 6);
        e.Graphics.FillEllipse(fill, 15, 16, 6, 6);
        e.Graphics.DrawLine(pen, 13, 10, 8, 16);
        e.Graphics.DrawLine(pen, 13, 10, 18, 16);
    }

    private async Task OpenClickAsync()
    {
        using var dlg = new OpenFileDialog
        {
            Filter = "MidaNex archive (*.midaNex)|*.midaNex|All files (*.*)|*.*",
            Title = "Open MidaNex archive",
        };

        // Cancelling the dialog changes nothing.
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            await OpenArchiveAsync(dlg.FileName);
        }
    }

    private async Task ExportDemoAsync()
    {
        using var dlg = new SaveFileDialog
        {
            Filter = "MidaNex archive (*.midaNex)|*.midaNex",
            FileName = "Demo.midaNex",
            Title = "Save demo archive",
        };

        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        SetBusy(true, "Building demo archive…");
        try
        {
            // The delegate given to the pipeline maps a forward-slash relative path to a file
            // under WebAssets and returns null when the file is missing.
            var webRoot = Path.Combine(AppContext.BaseDirectory, "WebAssets");
            // Both the parent of the app folder and the app folder itself are passed to
            // GltfJsxLocator.CreateRunner.
            var repoRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
            var pipeline = new ExportPipeline(
                new DemoCadAdapter("DemoAssembly"),
                GltfJsxLocator.CreateRunner(new[] { repoRoot, AppContext.BaseDirectory }),
                relative =>
                {
                    var local = Path.Combine(webRoot, relative.Replace('/', Path.DirectorySeparatorChar));
                    return File.Exists(local) ? File.ReadAllBytes(local) : null;
                });

            // The export runs on the thread pool so the window keeps responding while the archive
            // is built.
            var result = await Task.Run(() => pipeline.Run(new ExportOptions
            {
                OutputPath = dlg.FileName,
                WriteDriveJson = true,
                WriteGlb = true,
                WriteJsx = true,
                EmbedPreview = true,
                Title = "Demo Assembly",
                PartNumber = "DEMO-001",
            }, null));

            // On failure the summary is shown and the method returns; finally still clears the
            // busy state.
            if (!result.Success)
            {
                Dialog.Show(this, result.ErrorSummary ?? "Export failed", "MidaNex", Buttons.OK, true);
                return;
            }

            Snackbar.MakeSnackbar(this, "Demo archive created", "OPEN", 3.5f, Snackbar.SnackBarAlign.Bottom);
            // ArchivePath is read only after a successful result.
            await OpenArchiveAsync(result.ArchivePath!);
        }
        catch (Exception ex)
        {
            Dialog.Show(this, ex.Message, "MidaNex", Buttons.OK, true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task OpenArchiveAsync(string path)
    {
        try
        {
            SetBusy(true, "Loading " + Path.GetFileName(path) + "…");

            // The old server is stopped and the old folder deleted before extracting, so one
            // archive's folder exists at a time.
            CleanupExtract();
            _extractDir = await Task.Run(() => MidaNexPackage.ExtractToDirectory(path, null));

            // The app's preview files overwrite any same-named files from the archive.
            EnsurePreviewAssets(_extractDir);

            _server?.Dispose();
            _server = new LocalStaticServer(_extractDir);
            var baseUrl = _server.Start();

            var entry = "preview/index.html";
            var manifestPath = Path.Combine(_extractDir, "manifest.json");
            // The manifest is optional. Without it, the title and status show the file name and
            // the entry stays at the default.
            if (File.Exists(manifestPath))
            {
                var json = File.ReadAllText(manifestPath);
                var manifest = MidaNexJson.Deserialize<MidaNexManifest>(json);
                Text = "MidaNex Viewer — " + (manifest?.Title ?? Path.GetFileName(path));
                // Gives for example "Demo Assembly  ·  tris 1200"; a missing count shows 0.
                _statusLabel.Text = $"{manifest?.Title ?? Path.GetFileName(path)}  ·  tris {manifest?.TriangleCount ?? 0}";
                if (!string.IsNullOrEmpty(manifest?.PreviewEntry))
                {
                    entry = manifest.PreviewEntry;
                }
            }
            else
            {
                Text = "MidaNex Viewer — " + Path.GetFileName(path);
                _statusLabel.Text = Path.GetFileName(path);
            }

            await EnsureWebViewReadyAsync();
            // The seconds timestamp in the query gives each load a distinct URL, so the browser
            // fetches the entry afresh.
            var v = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Backslashes in the entry become URL slashes, so "preview\index.html" loads as
            // "preview/index.html".
            _webView.CoreWebView2.Navigate($"{baseUrl.TrimEnd('/')}/{entry.Replace('\\', '/')}?v={v}");
            Snackbar.MakeSnackbar(this, "Archive loaded", "", 2.2f, Snackbar.SnackBarAlign.Bottom);
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Error";
            Dialog.Show(this, ex.Message, "MidaNex Viewer", Buttons.OK, true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void ShowWelcome()
    {
        const string html = """
            <!DOCTYPE html>
            <html lang="ru">
            <head>
              <meta charset="UTF-8" />
              <style>
                :root {
                  --color-primary: #0f172a;
                  --color-cta: #0369a1;
                  --color-background: #f8fafc;
                  --color-muted: #475569;
                  --color-border: #e2e8f0;
                  --color-cta-soft: rgba(3,105,161,.1);
                }
                html, body { margin:0; height:100%; background: var(--color-background);
                  font-family: "Segoe UI", system-ui, sans-serif; color: var(--color-primary); }
                .wrap { height:100%; display:flex; align-items:center; justify-content:center; }
                .card {
                  width: min(520px, 90vw); padding: 40px 36px; border-radius: 16px;
                  background: #fff; border: 1px solid var(--color-border);
                  box-shadow: 0 4px 6px rgba(15,23,42,.08); text-align:center;
                }
                .eyebrow { color: var(--color-cta); letter-spacing: .18em; font-size: 11px;
                  font-weight: 600; text-transform: uppercase; margin-bottom: 10px; }
                h1 { margin: 0 0 10px; font-size: 26px; font-weight: 650; letter-spacing: -0.02em; }
                p { margin: 0; color: var(--color-muted); line-height: 1.5; }
                .pill { display:inline-block; margin-top: 18px; padding: 8px 14px; border-radius: 999px;
                  background: var(--color-cta-soft); color: var(--color-cta); font-size: 13px; font-weight: 600; }
              </style>
            </head>
            <body>
              <div class="wrap"><div class="card">
                <div class="eyebrow">MidaNex</div>
                <h1>Geometry archive viewer</h1>
                <p>Откройте файл <b>.midaNex</b> или перетащите его в окно.</p>
                <div class="pill">MaterialSurface UI · product tokens</div>
              </div></div>
            </body>
            </html>
            """;

        // The welcome page is shown only when the browser exists; otherwise only the status text
        // changes.
        if (_webView.CoreWebView2 != null)
        {
            _webView.NavigateToString(html);
        }

        _statusLabel.Text = "Open a .midaNex archive";
    }

    private void SetBusy(bool busy, string? status = null)
    {
        // The Open and Demo buttons are disabled while busy; About stays enabled. A null status
        // keeps the current label text.
        _progress.IsIndetermine = busy;
        _progress.Visible = busy;
        _btnOpen.Enabled = !busy;
        _btnDemo.Enabled = !busy;
        if (status != null)
        {
            _statusLabel.Text = status;
        }

        UseWaitCursor = busy;
    }

    private static void EnsurePreviewAssets(string extractDir)
    {
        var previewOut = Path.Combine(extractDir, "preview");
        // The preview folder is created even when the app has no assets to copy. Only top-level
        // files are copied, not subfolders.
        Directory.CreateDirectory(previewOut);

        var repoPreview = Path.Combine(AppContext.BaseDirectory, "WebAssets", "preview");
        if (!Directory.Exists(repoPreview))
        {
            return;
        }

        foreach (var file in Directory.GetFiles(repoPreview))
        {
            var dest = Path.Combine(previewOut, Path.GetFileName(file));
            File.Copy(file, dest, true);
        }
    }

    private void CleanupExtract()
    {
        _server?.Dispose();
        _server = null;
        // Deletion errors are ignored, so the folder may remain; the field is cleared either way.
        if (_extractDir != null && Directory.Exists(_extractDir))
        {
            try
            {
                Directory.Delete(_extractDir, true);
            }
            catch
            {
                // ignore
            }
        }

        _extractDir = null;
    }

    private void Cleanup()
    {
        CleanupExtract();
        try
        {
            _webView.Dispose();
        }
        catch
        {
            // ignore
        }

        // The semaphore is disposed last, after the browser it guards.
        _webViewInitLock.Dispose();
    }
}
