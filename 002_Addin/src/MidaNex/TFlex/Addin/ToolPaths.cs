/*
 * Works out where the desktop installation lives and derives the viewer, gltfjsx and web asset
 * paths from it. InstallRoot is recomputed on every read. It tries the MIDANEX_CAD_HOME
 * environment variable, then InstallDir under the MidaNex key in HKLM or else HKCU, then the
 * parent of the add-in's folder. LoadPreviewAsset reads a file below WebAssets and returns null
 * when it is absent.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace MidaNex.TFlex.Addin
{
    public static class ToolPaths
    {
        public static string InstallRoot
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("MIDANEX_CAD_HOME");
                if (!string.IsNullOrEmpty(env) && Directory.Exists(env))
                    return env;

                try
                {
                    // HKCU is read only when the HKLM key is missing entirely. If HKLM has the key
                    // but no usable InstallDir, the code falls through to the folder-based
                    // default.
                    using (var hk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\MidaNex\CadDesktop")
                        ?? Registry.CurrentUser.OpenSubKey(@"SOFTWARE\MidaNex\CadDesktop"))
                    {
                        var dir = hk?.GetValue("InstallDir") as string;
                        if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                            return dir;
                    }
                }
                catch { }

                var plugin = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // The fallback takes the folder above the add-in: an assembly at "X\Addin\a.dll"
                // gives root "X".
                return Path.GetFullPath(Path.Combine(plugin ?? ".", ".."));
            }
        }

        public static string ViewerExe
        {
            get { return Path.Combine(InstallRoot, "Viewer", "MidaNex.Viewer.exe"); }
        }

        public static string GltfJsxExe
        {
            get { return Path.Combine(InstallRoot, "tools", "gltfjsx", "gltfjsx.exe"); }
        }

        public static string WebAssets
        {
            get { return Path.Combine(InstallRoot, "Viewer", "WebAssets"); }
        }

        public static byte[] LoadPreviewAsset(string relative)
        {
            // Forward slashes become the platform separator, so "img/preview.png" resolves to
            // "img\preview.png" under WebAssets on Windows.
            var path = Path.Combine(WebAssets, relative.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path))
                return null;
            return File.ReadAllBytes(path);
        }
    }
}
