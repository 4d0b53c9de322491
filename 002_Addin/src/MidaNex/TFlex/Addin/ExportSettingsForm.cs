/*
 * Builds a modal dialog where the user picks the archive path, a geometry detail preset, an axis
 * convention and four switches, and turns them into an ExportOptions. The constructor lays out
 * fixed-position controls. LoadSettings then overwrites the defaults with values saved under the
 * current user's registry key, and UpdateLodHint fills the hint for whichever preset ended up
 * checked. The Export button does not close the form by itself: AcceptExport checks and normalizes
 * the path, creates its folder, builds ResultOptions, saves the choices back, and only then sets
 * DialogResult.OK. Cancelling leaves ResultOptions null.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MidaNex.Core.Models;
using Microsoft.Win32;

namespace MidaNex.TFlex.Addin
{
    internal sealed class ExportSettingsForm : Form
    {
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER that LoadSettings reads and SaveSettings writes. "Lod",
        /// "CoordinateSystem" and "LastDir" are stored as strings, and "Textures", "Hidden", "Jsx"
        /// and "OpenViewer" as 0/1 integers.
        /// </summary>
        private const string RegPath = @"SOFTWARE\MidaNex\CadDesktop\ExportSettings";

        private readonly TextBox _path;
        private readonly RadioButton _lodUltra;
        private readonly RadioButton _lodFine;
        private readonly RadioButton _lodMedium;
        private readonly RadioButton _lodCoarse;
        private readonly Label _lodHint;
        private readonly ComboBox _coordSystem;
        private readonly CheckBox _textures;
        private readonly CheckBox _hidden;
        private readonly CheckBox _jsx;
        private readonly CheckBox _openViewer;
        /// <summary>
        /// File-name part of the suggested path. It is reused when LoadSettings moves the path into
        /// the remembered folder, and as the Save dialog's name when the text box is blank.
        /// </summary>
        private readonly string _defaultFileName;

        /// <summary>
        /// Stays null until AcceptExport succeeds, so callers should read it only after ShowDialog
        /// returned OK.
        /// </summary>
        public ExportOptions ResultOptions { get; private set; }

        public ExportSettingsForm(string documentTitle, string suggestedPath)
        {
            // For example, "C:\Docs\Part.midaNex" gives "Part.midaNex".
            _defaultFileName = Path.GetFileName(suggestedPath);
            Text = "MidaNex — настройки экспорта";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            Width = 560;
            Height = 640;
            BackColor = Color.FromArgb(248, 250, 252);
            Font = new Font("Segoe UI", 9f);

            var dark = Color.FromArgb(15, 23, 42);
            var teal = Color.FromArgb(3, 105, 161);
            var muted = Color.FromArgb(71, 85, 105);

            var title = new Label
            {
                Text = "Экспорт в .midaNex",
                Font = new Font("Segoe UI Semibold", 12f),
                ForeColor = dark,
                Left = 20,
                Top = 16,
                Width = 500,
                Height = 26
            };
            var proj = new Label
            {
                Text = documentTitle,
                ForeColor = muted,
                Left = 20,
                Top = 44,
                Width = 500,
                Height = 20
            };

            var lblPath = new Label { Text = "Файл архива", ForeColor = dark, Left = 20, Top = 78, Width = 120, Height = 20 };
            _path = new TextBox { Left = 20, Top = 100, Width = 400, Height = 26, Text = suggestedPath };
            var btnBrowse = new Button { Text = "Обзор…", Left = 430, Top = 98, Width = 90, Height = 28 };
            btnBrowse.Click += (s, e) => BrowsePath();

            var gbLod = new GroupBox
            {
                Text = "Качество геометрии (детализация)",
                ForeColor = dark,
                Left = 20,
                Top = 140,
                Width = 500,
                Height = 200
            };
            // The four radios share one group box, so checking one unchecks the others. UltraHigh
            // starts checked, so a preset is selected even when no settings were saved.
            _lodUltra = MakeLodRadio("Максимум — как в CAD (рекомендуется)", 18, true);
            _lodFine = MakeLodRadio("Высокое — почти как CAD, быстрее", 46, false);
            _lodMedium = MakeLodRadio("Среднее — крупные сборки", 74, false);
            _lodCoarse = MakeLodRadio("Быстрое — только превью (заметна аппроксимация)", 102, false);
            _lodHint = new Label { AutoSize = false, ForeColor = teal, Left = 18, Top = 132, Width = 460, Height = 52 };
            // A radio raises CheckedChanged both when it becomes checked and when it becomes
            // unchecked, so one click runs UpdateLodHint twice. The result depends only on the
            // final state.
            _lodUltra.CheckedChanged += (s, e) => UpdateLodHint();
            _lodFine.CheckedChanged += (s, e) => UpdateLodHint();
            _lodMedium.CheckedChanged += (s, e) => UpdateLodHint();
            _lodCoarse.CheckedChanged += (s, e) => UpdateLodHint();
            gbLod.Controls.AddRange(new Control[] { _lodUltra, _lodFine, _lodMedium, _lodCoarse, _lodHint });

            var lblCoord = new Label { Text = "Система координат", ForeColor = dark, Left = 20, Top = 350, Width = 200, Height = 20 };
            _coordSystem = new ComboBox
            {
                Left = 20,
                Top = 372,
                Width = 500,
                Height = 28,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            _coordSystem.Items.AddRange(new object[]
            {
                "Z вверх — как в T-FLEX / инженерная СК",
                "Y вверх — glTF / Three.js",
                "Как в экспорте CAD (без доп. поворота)"
            });
            // Index 0 is the Z-up entry. The order of the three items must match the index mapping
            // in SelectedCoordinateSystem and IndexOfCoordinateSystem.
            _coordSystem.SelectedIndex = 0;

            _textures = new CheckBox { Text = "Экспортировать текстуры / материалы", Checked = true, Left = 20, Top = 416, Width = 500, ForeColor = dark };
            _hidden = new CheckBox { Text = "Включать скрытые объекты", Checked = false, Left = 20, Top = 444, Width = 500, ForeColor = dark };
            _jsx = new CheckBox { Text = "Генерировать Model.jsx", Checked = true, Left = 20, Top = 472, Width = 500, ForeColor = dark };
            _openViewer = new CheckBox { Text = "Открыть в Viewer после экспорта", Checked = true, Left = 20, Top = 500, Width = 500, ForeColor = dark };

            // DialogResult.None keeps a click from closing the dialog, so AcceptExport can reject
            // a bad path and leave the form open.
            var ok = new Button { Text = "Экспорт", Left = 320, Top = 548, Width = 100, Height = 32, DialogResult = DialogResult.None };
            ok.Click += (s, e) => AcceptExport();
            // Cancel carries DialogResult.Cancel, so clicking it or pressing Esc closes the dialog
            // without running AcceptExport.
            var cancel = new Button { Text = "Отмена", Left = 430, Top = 548, Width = 90, Height = 32, DialogResult = DialogResult.Cancel };
            AcceptButton = ok;
            CancelButton = cancel;

            Controls.AddRange(new Control[] { title, proj, lblPath, _path, btnBrowse, gbLod, lblCoord, _coordSystem, _textures, _hidden, _jsx, _openViewer, ok, cancel });
            // LoadSettings must run after every control exists because it writes into them.
            // UpdateLodHint follows so the hint matches a preset restored from the registry.
            LoadSettings();
            UpdateLodHint();
        }

        private static RadioButton MakeLodRadio(string text, int top, bool check)
        {
            return new RadioButton
            {
                Text = text,
                Left = 18,
                Top = top,
                Width = 460,
                Height = 24,
                Checked = check,
                ForeColor = Color.FromArgb(15, 23, 42)
            };
        }

        /// <summary>
        /// Tests the radios in the same order as SelectedLod. Any state where none of the first
        /// three is checked shows the coarse text.
        /// </summary>
        private void UpdateLodHint()
        {
            if (_lodUltra.Checked)
                _lodHint.Text = "Приоритет: визуальное совпадение с T-FLEX. Угол ≈1°, допуск ≈0.005. Крупные сборки: дольше экспорт и выше нагрузка на CPU/GPU.";
            else if (_lodFine.Checked)
                _lodHint.Text = "Высокая детализация для большинства деталей. Чуть легче, чем «Максимум».";
            else if (_lodMedium.Checked)
                _lodHint.Text = "Баланс для сборок. Мелкий крепёж и фаски могут упрощаться.";
            else
                _lodHint.Text = "Быстрый просмотр. Круги/цилиндры могут выглядеть многогранниками — не для финальной проверки.";
        }

        /// <summary>
        /// Maps the checked radio to its preset, falling back to Coarse when none of the first
        /// three is checked.
        /// </summary>
        private LodPreset SelectedLod
        {
            get
            {
                if (_lodUltra.Checked) return LodPreset.UltraHigh;
                if (_lodFine.Checked) return LodPreset.High;
                if (_lodMedium.Checked) return LodPreset.Medium;
                return LodPreset.Coarse;
            }
        }

        private CoordinateSystemPreset SelectedCoordinateSystem
        {
            get
            {
                // Index 1 maps to YUpGltf and 2 to PreserveCad. Index 0, or -1 if nothing were
                // selected, gives ZUpCad. IndexOfCoordinateSystem is the inverse mapping.
                switch (_coordSystem.SelectedIndex)
                {
                    case 1: return CoordinateSystemPreset.YUpGltf;
                    case 2: return CoordinateSystemPreset.PreserveCad;
                    default: return CoordinateSystemPreset.ZUpCad;
                }
            }
        }

        /// <summary>
        /// Any preset without its own case maps to index 0, the Z-up entry.
        /// </summary>
        private static int IndexOfCoordinateSystem(CoordinateSystemPreset cs)
        {
            switch (cs)
            {
                case CoordinateSystemPreset.YUpGltf: return 1;
                case CoordinateSystemPreset.PreserveCad: return 2;
                default: return 0;
            }
        }

        private void BrowsePath()
        {
            // The file name comes from the text box, or from the default name when the box is
            // blank. The starting folder is set separately below.
            using (var dlg = new SaveFileDialog
            {
                Filter = "MidaNex archive (*.midaNex)|*.midaNex",
                FileName = string.IsNullOrWhiteSpace(_path.Text) ? _defaultFileName : Path.GetFileName(_path.Text),
                Title = "Сохранить .midaNex"
            })
            {
                // TryDir returns null for a missing or malformed folder, which leaves the dialog
                // on its own default directory.
                dlg.InitialDirectory = TryDir(_path.Text);
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    _path.Text = dlg.FileName;
            }
        }

        /// <summary>
        /// Returns the folder part of path only if that folder exists. Path.GetDirectoryName can
        /// throw on invalid characters, and any exception yields null.
        /// </summary>
        private static string TryDir(string path)
        {
            try
            {
                var dir = Path.GetDirectoryName(path);
                return Directory.Exists(dir) ? dir : null;
            }
            catch { return null; }
        }

        private void AcceptExport()
        {
            // Trimming drops surrounding spaces that would otherwise end up in the file name.
            var outPath = (_path.Text ?? "").Trim();
            if (string.IsNullOrEmpty(outPath))
            {
                MessageBox.Show(this, "Укажите путь к файлу .midaNex.", "MidaNex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The check ignores case: "a.MIDANEX" is kept, "a" becomes "a.midaNex", and "a.glb"
            // becomes "a.glb.midaNex".
            if (!outPath.EndsWith(".midaNex", StringComparison.OrdinalIgnoreCase))
                outPath += ".midaNex";

            try
            {
                // Creating the folder here reports an invalid or unwritable location while the
                // dialog is still open. A bare file name has no folder part and skips this step,
                // and an existing folder is left as it is.
                var folder = Path.GetDirectoryName(outPath);
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Не удалось создать папку:\n" + ex.Message, "MidaNex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // GLB, drive JSON, the embedded preview and the gltfjsx instance flag are always on;
            // only the other fields come from the controls. Title is the file name without its
            // extension, so "D:\out\Gear.midaNex" gives "Gear".
            ResultOptions = new ExportOptions
            {
                OutputPath = outPath,
                Lod = SelectedLod,
                CoordinateSystem = SelectedCoordinateSystem,
                ExportTextures = _textures.Checked,
                IncludeHidden = _hidden.Checked,
                WriteJsx = _jsx.Checked,
                WriteGlb = true,
                WriteDriveJson = true,
                EmbedPreview = true,
                GltfJsxInstance = true,
                OpenInViewer = _openViewer.Checked,
                Title = Path.GetFileNameWithoutExtension(outPath)
            };

            // Settings are written only on a successful accept, so cancelling keeps the previously
            // stored choices.
            SaveSettings();
            // Setting DialogResult is what makes ShowDialog return OK.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// A missing, wrongly typed or unparsable value leaves that control's default in place. Any
        /// registry exception is swallowed so the dialog still opens.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    if (key == null) return;
                    var lod = key.GetValue("Lod") as string;
                    // Parsing ignores case, so "medium" and "Medium" both select the Medium radio.
                    if (lod != null && Enum.TryParse(lod, true, out LodPreset lp))
                    {
                        _lodUltra.Checked = lp == LodPreset.UltraHigh;
                        _lodFine.Checked = lp == LodPreset.High;
                        _lodMedium.Checked = lp == LodPreset.Medium;
                        _lodCoarse.Checked = lp == LodPreset.Coarse;
                        // Enum.TryParse also accepts numeric text, so "7" parses to an undefined
                        // value that matches no radio. This check then falls back to UltraHigh.
                        if (!_lodUltra.Checked && !_lodFine.Checked && !_lodMedium.Checked && !_lodCoarse.Checked)
                            _lodUltra.Checked = true;
                    }
                    // The flags are written as 0/1 integers and read back as int. A value of any
                    // other type fails the pattern and is ignored.
                    if (key.GetValue("Textures") is int tex) _textures.Checked = tex != 0;
                    if (key.GetValue("Hidden") is int hid) _hidden.Checked = hid != 0;
                    if (key.GetValue("Jsx") is int jsx) _jsx.Checked = jsx != 0;
                    if (key.GetValue("OpenViewer") is int ov) _openViewer.Checked = ov != 0;
                    var cs = key.GetValue("CoordinateSystem") as string;
                    if (cs != null && Enum.TryParse(cs, true, out CoordinateSystemPreset cp))
                        _coordSystem.SelectedIndex = IndexOfCoordinateSystem(cp);
                    // The remembered folder replaces the folder of the suggested path but keeps
                    // the document-based file name, and only if that folder still exists.
                    var dir = key.GetValue("LastDir") as string;
                    if (dir != null && Directory.Exists(dir))
                        _path.Text = Path.Combine(dir, _defaultFileName);
                }
            }
            catch { }
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it if missing. Errors are ignored, so a registry
        /// failure never blocks the export that has already been accepted.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegPath))
                {
                    if (key == null) return;
                    key.SetValue("Lod", SelectedLod.ToString());
                    key.SetValue("CoordinateSystem", SelectedCoordinateSystem.ToString());
                    key.SetValue("Textures", _textures.Checked ? 1 : 0);
                    key.SetValue("Hidden", _hidden.Checked ? 1 : 0);
                    key.SetValue("Jsx", _jsx.Checked ? 1 : 0);
                    key.SetValue("OpenViewer", _openViewer.Checked ? 1 : 0);
                    // A bare file name has no folder part, so the previously stored LastDir is
                    // kept.
                    var dir = Path.GetDirectoryName(_path.Text);
                    if (!string.IsNullOrEmpty(dir))
                        key.SetValue("LastDir", dir);
                }
            }
            catch { }
        }
    }
}
