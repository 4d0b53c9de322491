/*
 * Tests how the export picks the writer for Model.jsx. `GltfJsxLocator.CreateRunner` searches the
 * given roots for the gltfjsx command-line tool and returns null when none has it. A runner makes
 * the pipeline run the tool. Without one, or when the tool fails, the built-in writer's "offline
 * gltfjsx-compatible" output is used, and a failure also leaves a warning.
 */
using System.Text;
using System.Text.RegularExpressions;
using MidaNex.Core.Adapters;
using MidaNex.Core.Pipeline;
using Xunit;

namespace MidaNex.Tests.Core;

public class GltfJsxTests
{
    [Fact]
    public void ExportRunsTheInstalledGltfJsx()
    {
        // The first root is empty, so the tool is found only under the install root.
        var runner = GltfJsxLocator.CreateRunner(new[] { TestFiles.NewDir(), TestFiles.InstallRoot() });
        Assert.NotNull(runner);
        var archive = Path.Combine(TestFiles.NewDir(), "a.midaNex");

        var result = TestFiles.ExportDemo(archive, runner);

        Assert.True(result.Success);
        Assert.Empty(result.Warnings);
        var jsx = TestFiles.ReadEntry(archive, "Model.jsx");
        Assert.Contains("gltfjsx", jsx);
        Assert.Contains("nodes.Pillar_1", jsx);
        Assert.Contains("model.glb", jsx);
    }

    [Fact]
    public void InstancedComponentLoadsAGlbThatTheArchiveHolds()
    {
        var archive = Path.Combine(TestFiles.NewDir(), "a.midaNex");
        var options = TestFiles.Options(archive);
        options.GltfJsxInstance = true;
        var runner = GltfJsxLocator.CreateRunner(new[] { TestFiles.InstallRoot() });

        Assert.True(new ExportPipeline(new DemoCadAdapter("DemoAssembly"), runner, TestFiles.LoadAsset).Run(options, null).Success);

        // The path the component loads is taken from its `useGLTF('/...')` call and must name a
        // GLB entry in the archive.
        var loaded = Regex.Match(TestFiles.ReadEntry(archive, "Model.jsx"), @"useGLTF\('/([^']+)'\)").Groups[1].Value;
        Assert.Equal("glTF", Encoding.ASCII.GetString(TestFiles.ReadBytes(archive, loaded), 0, 4));
    }

    [Fact]
    public void WithoutTheCliTheBuiltinWriterIsUsed()
    {
        Assert.Null(GltfJsxLocator.CreateRunner(new[] { TestFiles.NewDir() }));
        var archive = Path.Combine(TestFiles.NewDir(), "a.midaNex");

        TestFiles.ExportDemo(archive, null);

        Assert.Contains("offline gltfjsx-compatible", TestFiles.ReadEntry(archive, "Model.jsx"));
    }

    [Fact]
    public void AFailingCliGivesTheBuiltinOutputAndAWarning()
    {
        var root = TestFiles.NewDir();
        // A fake tool at the layout the locator searches, which writes to stderr and exits with
        // code 3.
        var cli = Path.Combine(root, "tools", "gltfjsx", "node_modules", "gltfjsx", "cli.js");
        Directory.CreateDirectory(Path.GetDirectoryName(cli)!);
        File.WriteAllText(cli, "console.error('cannot parse model'); process.exit(3);");
        var archive = Path.Combine(TestFiles.NewDir(), "a.midaNex");

        var result = TestFiles.ExportDemo(archive, GltfJsxLocator.CreateRunner(new[] { root }));

        Assert.True(result.Success);
        // The warning carries both the tool's stderr text and its exit code, and the export still
        // succeeds.
        Assert.Contains(result.Warnings, w => w.Contains("cannot parse model") && w.Contains("code 3"));
        Assert.Contains("offline gltfjsx-compatible", TestFiles.ReadEntry(archive, "Model.jsx"));
    }
}
