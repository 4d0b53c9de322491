using System.Text;
using MidaNex.Core.Archive;
using MidaNex.Core.Models;
using MidaNex.Core.Pipeline;
using MidaNex.TFlex.Addin;
using TFlex.Model;
using TFlex.Model.Model3D;
using Xunit;
using Host = TFlexHost.Program;

namespace MidaNex.Tests.Addin;

public class AddinTests
{
    /// <summary>
    /// Two box operations named Box_1 and Box_2. Each box is 12 triangles, which is 36 triangle
    /// indices, so the document holds 24 triangles. The bounding boxes checked below put the second
    /// box at x 50.
    /// </summary>
    private static Document TwoBoxes() => Host.OpenDocument("Bracket.grb", new[] { "40x20x10", "30x30x5" });

    [Fact]
    public void LoadingRegistersBothCommands()
    {
        var plugin = new Factory().CreateInstance();
        global::TFlex.Application.LoadPlugin(plugin);

        // Loading the plug-in runs its initialize and create-tools steps, which register commands
        // 1 and 2 and one main bar panel.
        Assert.Equal(new[] { 1, 2 }, plugin.Commands.Select(c => c.Id));
        Assert.All(plugin.Commands, c => Assert.Equal(32, c.LargeIcon.Width));
        Assert.Equal(PluginIds.Id, plugin.MainBarPanels.Single().PanelId);
    }

    [Fact]
    public void ExtractSceneTessellatesVisibleBodies()
    {
        var document = TwoBoxes();
        var scene = new TFlexCadAdapter(document).ExtractScene(new ExportOptions(), null);

        Assert.Equal(new[] { "body_0", "body_1" }, scene.Prototypes.Select(p => p.Id));
        // 36 indices per box are 12 triangles of 3 corners each. The scene's triangle count of 24
        // is the two boxes together.
        Assert.All(scene.Prototypes, p => Assert.Equal(36, p.Geometry.Triangles.Length));
        Assert.Equal(new double[] { 0, 0, 0, 40, 20, 10 }, scene.Prototypes[0].BBox);
        Assert.Equal(new double[] { 50, 0, 0, 80, 30, 5 }, scene.Prototypes[1].BBox);
        Assert.Equal(new[] { "Box_1", "Box_2" }, scene.Root.Children!.Select(n => n.Name));
        Assert.Equal(24, scene.TriangleCount);

        // Both visibility flags are cleared, so the default options drop the body and
        // `IncludeHidden` brings it back.
        document.Operations[0].Visible = false;
        document.Operations[0].VisibleInScene = false;
        Assert.Single(new TFlexCadAdapter(document).ExtractScene(new ExportOptions(), null).Prototypes);
        Assert.Equal(2, new TFlexCadAdapter(document).ExtractScene(new ExportOptions { IncludeHidden = true }, null).Prototypes.Count);
    }

    [Fact]
    public void WithoutSolidsPlaceholdersStandIn()
    {
        var document = Host.OpenDocument("Sketch.grb", Array.Empty<string>());
        document.Operations.Add(new Operation { Name = "Sketch" });
        // An operation with no solid still yields one prototype, "body", so the scene is never
        // empty.
        Assert.Equal("body", new TFlexCadAdapter(document).ExtractScene(new ExportOptions(), null).Prototypes.Single().Id);

        // With a 3D fragment present, the fragment becomes the placeholder instead: a 12-triangle
        // prototype "frag_0", named after the fragment in the tree.
        document.Fragments3D.Add(new ModelObject { Name = "Bolt" });
        var scene = new TFlexCadAdapter(document).ExtractScene(new ExportOptions(), null);
        var placeholder = scene.Prototypes.Single();
        Assert.Equal("frag_0", placeholder.Id);
        Assert.Equal(36, placeholder.Geometry.Triangles.Length);
        Assert.Equal("Bolt", scene.Root.Children!.Single().Name);
    }

    [Fact]
    public void NativeExportWritesAGlbFromTheHostsGltf()
    {
        var glbPath = Path.Combine(TestFiles.NewDir(), "model.glb");
        Assert.True(new TFlexCadAdapter(TwoBoxes()).TryNativeGltfExport(glbPath, new ExportOptions(), out var error), error);

        var glb = File.ReadAllBytes(glbPath);
        // A binary glTF file starts with the ASCII magic "glTF", so this confirms the host's .gltf
        // and .bin were packed into GLB form.
        Assert.Equal("glTF", Encoding.ASCII.GetString(glb, 0, 4));
        Assert.Contains("\"Box_2\"", TestFiles.GlbJson(glb));
    }

    [Fact]
    public void ExportJobWritesTheDocumentsArchive()
    {
        var options = TestFiles.Options(Path.Combine(TestFiles.NewDir(), "Bracket.midaNex"));
        options.Title = "Bracket";
        var result = new ExportPipeline(new TFlexCadAdapter(TwoBoxes()), null, ToolPaths.LoadPreviewAsset).Run(options, null);

        Assert.True(result.Success, result.ErrorSummary);
        var manifest = MidaNexJson.Deserialize<MidaNexManifest>(TestFiles.ReadEntry(result.ArchivePath!, "manifest.json"))!;
        // The manifest takes its title from the options and its triangle count from the extracted
        // scene: 12 + 12 = 24.
        Assert.Equal(("Bracket", 24), (manifest.Title, manifest.TriangleCount));
        Assert.Contains("\"Box_1\"", TestFiles.GlbJson(TestFiles.ReadBytes(result.ArchivePath!, "model.glb")));
    }
}
