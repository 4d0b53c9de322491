// The CAD host's part, and no more: loads the MidaNex add-in from its file as the host does, opens a
// document of boxes as the active document, and runs one of the add-in's commands as a click would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TFlex;
using TFlex.Model;
using TFlex.Model.Model3D;
using TFlex.Model.Model3D.Geometry;

namespace TFlexHost
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length == 0 || (args[0] != "export" && args[0] != "viewer"))
            {
                Console.Error.WriteLine("usage: TFlexHost.exe export|viewer [Part.grb 40x20x10 ...]");
                return 2;
            }
            System.Windows.Forms.Application.EnableVisualStyles();

            Application.ActiveDocument = args.Length > 1 ? OpenDocument(args[1], args.Skip(2)) : null;
            var plugin = LoadPlugin(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Addin", "MidaNex.TFlex.Addin.dll"));

            Console.WriteLine($"Loaded {plugin.Factory.Name} {{{plugin.Factory.ID}}}");
            foreach (var c in plugin.Commands)
                Console.WriteLine($"  command {c.Id}: {c.Text} (icons {c.SmallIcon?.Width}px, {c.LargeIcon?.Width}px)");
            foreach (var t in plugin.Toolbars)
                Console.WriteLine($"  toolbar {t.Name}: {string.Join(", ", t.Ids)}");
            foreach (var p in plugin.MainBarPanels)
                Console.WriteLine($"  main bar panel {p.Name} {{{p.PanelId}}}: {string.Join(", ", p.Ids)}");
            foreach (var g in RibbonBar.ApplicationsTab.Groups)
                Console.WriteLine($"  ribbon group {g.Name}: {string.Join(", ", g.Buttons.Select(b => b.Id))}");
            var document = Application.ActiveDocument;
            Console.WriteLine(document == null
                ? "No active document"
                : $"Active document {document.FileName}: {document.Operations.Count} bodies, add-in attached: {document.Plugins.Contains(plugin)}");

            var command = plugin.Commands.First(c => c.Text.IndexOf(args[0], StringComparison.OrdinalIgnoreCase) >= 0);
            Console.WriteLine($"Running command {command.Id}: {command.Text}");
            Application.RunCommand(plugin, command.Id);
            return 0;
        }

        /// <summary>Loads a plug-in assembly, creates its PluginFactory's plug-in and loads that.</summary>
        public static Plugin LoadPlugin(string path)
        {
            var assembly = Assembly.LoadFrom(path);
            var factoryType = assembly.GetTypes().First(t => typeof(PluginFactory).IsAssignableFrom(t) && !t.IsAbstract);
            var plugin = ((PluginFactory)Activator.CreateInstance(factoryType)).CreateInstance();
            Application.LoadPlugin(plugin);
            return plugin;
        }

        /// <summary>A document with one box body per size ("40x20x10", in mm), set side by side along X.</summary>
        public static Document OpenDocument(string fileName, IEnumerable<string> sizes)
        {
            var document = new Document { FileName = Path.GetFullPath(fileName) };
            double x = 0;
            foreach (var size in sizes)
            {
                var s = size.Split('x').Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                var box = new Operation { Name = "Box_" + (document.Operations.Count + 1), DisplayName = "Box " + size };
                box.Geometry.Solid = new ModelSolid(Box(x, s[0], s[1], s[2]));
                document.Operations.Add(box);
                x += s[0] + 10;
            }
            return document;
        }

        private static ModelBody Box(double x0, double w, double d, double h)
        {
            // Corner i has bit 0 for +X, bit 1 for +Y, bit 2 for +Z; each face lists its corners
            // counter-clockwise seen from outside, with its normal.
            Point3D C(int i) => new Point3D(x0 + (i & 1) * w, (i >> 1 & 1) * d, (i >> 2 & 1) * h);
            var faces = new[]
            {
                (new[] { 0, 2, 3, 1 }, new Direction(0, 0, -1)), (new[] { 4, 5, 7, 6 }, new Direction(0, 0, 1)),
                (new[] { 0, 1, 5, 4 }, new Direction(0, -1, 0)), (new[] { 2, 6, 7, 3 }, new Direction(0, 1, 0)),
                (new[] { 0, 4, 6, 2 }, new Direction(-1, 0, 0)), (new[] { 1, 3, 7, 5 }, new Direction(1, 0, 0)),
            };
            return new ModelBody(faces.SelectMany(f => new[]
            {
                new FacetTriangle { P1 = C(f.Item1[0]), P2 = C(f.Item1[1]), P3 = C(f.Item1[2]), N1 = f.Item2, N2 = f.Item2, N3 = f.Item2 },
                new FacetTriangle { P1 = C(f.Item1[0]), P2 = C(f.Item1[2]), P3 = C(f.Item1[3]), N1 = f.Item2, N2 = f.Item2, N3 = f.Item2 },
            }));
        }
    }
}
