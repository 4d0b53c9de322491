/*
 * Holds the fixed palette and fonts that the viewer's controls read when they are built. It also
 * sets the shared styling for MaterialSurface dialogs and snackbars once at startup.
 */
using System.Drawing;
using System.Windows.Forms;
using MaterialSurface;

namespace MidaNex.Viewer;

/// <summary>
/// Desktop theme colors and fonts, applied to MaterialSurface.
/// </summary>
public static class MidaNexTheme
{
    public static readonly Color Primary = Color.FromArgb(15, 23, 42);
    public static readonly Color Secondary = Color.FromArgb(51, 65, 85);
    public static readonly Color Cta = Color.FromArgb(3, 105, 161);
    public static readonly Color CtaHover = Color.FromArgb(2, 132, 199);
    public static readonly Color Background = Color.FromArgb(248, 250, 252);
    public static readonly Color Surface = Color.FromArgb(255, 255, 255);
    public static readonly Color Text = Color.FromArgb(2, 6, 23);
    public static readonly Color Muted = Color.FromArgb(71, 85, 105);
    public static readonly Color Border = Color.FromArgb(226, 232, 240);
    /// <summary>
    /// This is Cta at alpha 26 of 255, about 10%, the same tint as the welcome page's soft CTA
    /// color.
    /// </summary>
    public static readonly Color CtaSoft = Color.FromArgb(26, 3, 105, 161);

    /// <summary>
    /// The fonts are created once and shared by every control that uses them.
    /// </summary>
    public static readonly Font BrandFont = new("Segoe UI Semibold", 11f, FontStyle.Bold);
    public static readonly Font UiFont = new("Segoe UI", 9.5f, FontStyle.Regular);
    public static readonly Font UiFontBold = new("Segoe UI Semibold", 9.5f, FontStyle.Bold);
    public static readonly Font StatusFont = new("Segoe UI", 9f, FontStyle.Regular);

    public static void ApplyGlobalMaterialTheme()
    {
        // These static settings affect every later dialog and snackbar, so they must be set before
        // any is shown; Program sets them before creating the form.
        Dialog.PrimaryColor = Cta;
        Dialog.DarkTheme = false;
        Dialog.ButtonOkText = "OK";
        Dialog.ButtonCancelText = "Отмена";
        Dialog.ButtonYesText = "Да";
        Dialog.ButtonNoText = "Нет";

        Snackbar.PrimaryColor = Cta;
        Snackbar.DarkTheme = false;
    }
}
