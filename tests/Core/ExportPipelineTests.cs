/*
 * Tests `ExportPipeline` on the demo scene. These tests cover the archive entries it writes, the
 * choice between an adapter's own GLB and the GLB built from the scene, and failures returned as
 * results. They also check the root transform each coordinate preset gives, the GLB writer on a
 * scene without materials, and unpacking of an archive. `NativeAdapter` wraps the demo adapter so
 * that a test can choose whether the native export succeeds, fails with a message, or whether
 * reading the document throws.
 */
using System.Text;
using MidaNex.Core.Adapters;
using MidaNex.Core.Archive;
using MidaNex.Core.Gltf;
using MidaNex.Core.Models;
using Xunit;

namespace MidaNex.Tests.Core;

public class ExportPipelineTests
{
    [Fact]
    public void DemoExportWritesAnArchiveThatUnpacks()
    {
        var archive = Path.Combine(TestFiles.NewDir(), "sub", "Demo.midaNex");
        var result = TestFiles.ExportDemo(archive);

        Assert.True(result.Success, result.ErrorSummary);
        // The reported path is the full form of the path that was asked for.
        Assert.Equal(Path.GetFullPath(archive), result.ArchivePath);
        var manifest = MidaNexJson.Deserialize<MidaNexManifest>(TestFiles.ReadEntry(archive, "manifest.json"))!;
        Assert.Equal("Demo Assembly", manifest.Title);
        Assert.Equal(38, manifest.TriangleCount);
        Assert.Equal("preview/index.html", manifest.PreviewEntry);
        var glb = TestFiles.ReadBytes(archive, "model.glb");
        Assert.Equal("glTF", Encoding.ASCII.GetString(glb, 0, 4));
        Assert.Contains("\"Pillar_2\"", TestFiles.GlbJson(glb));
        Assert.Contains("useGLTF", TestFiles.ReadEntry(archive, "Model.jsx"));
        // drive.json is the serialized scene, so it carries the demo adapter's document name.
        Assert.Contains("DemoAssembly", TestFiles.ReadEntry(archive, "drive.json"));
        Assert.Contains("<canvas", TestFiles.ReadEntry(archive, "preview/index.html"));

        var dir = MidaNexPackage.ExtractToDirectory(archive, null);
        Assert.True(File.Exists(Path.Combine(dir, "preview", "index.html")));
    }

    [Fact]
    public void NativeGlbIsUsedWhenTheAdapterWritesOne()
    {
        // The native GLB comes from a differently named demo scene. Byte equality below then shows
        // the archive kept the adapter's file instead of rebuilding one.
        var native = SimpleGlbWriter.FromScene(new DemoCadAdapter("Native").ExtractScene(new ExportOptions(), null));
        var archive = Path.Combine(TestFiles.NewDir(), "a.midaNex");
        var result = TestFiles.ExportDemo(archive, adapter: new NativeAdapter(native, null));

        Assert.True(result.Success);
        Assert.Equal(native, TestFiles.ReadBytes(archive, "model.glb"));
        Assert.Empty(result.Warnings);
    }

    [Fact]
    public void FailedNativeExportFallsBackToTheSceneWithAWarning()
    {
        var archive = Path.Combine(TestFiles.NewDir(), "a.midaNex");
        // The native export returns false with a message. The pipeline turns the message into a
        // warning and still writes a GLB from the extracted scene.
        var result = TestFiles.ExportDemo(archive, adapter: new NativeAdapter(null, "exporter crashed"));

        Assert.True(result.Success);
        Assert.Contains(result.Warnings, w => w.Contains("exporter crashed"));
        Assert.Contains("\"Pillar_1\"", TestFiles.GlbJson(TestFiles.ReadBytes(archive, "model.glb")));
    }

    [Fact]
    public void FailuresComeBackAsResultsAndLeaveTheOldArchive()
    {
        // A blank path gives a failed result rather than an exception.
        Assert.False(TestFiles.ExportDemo(" ").Success);

        var archive = Path.Combine(TestFiles.NewDir(), "a.midaNex");
        File.WriteAllText(archive, "old");
        // Reading the document throws here, so the failure's message reaches `ErrorSummary` and
        // the existing archive is left as it was.
        var result = TestFiles.ExportDemo(archive, adapter: new NativeAdapter(null, null, throws: true));
        Assert.False(result.Success);
        Assert.Contains("no document", result.ErrorSummary);
        Assert.Equal("old", File.ReadAllText(archive));

        // The archive's parent "directory" is a file, so the output cannot be written there.
        var blocked = Path.Combine(archive, "inside-a-file.midaNex");
        result = TestFiles.ExportDemo(blocked);
        Assert.False(result.Success);
        Assert.False(string.IsNullOrEmpty(result.ErrorSummary));
    }

    [Fact]
    public void ZUpCadTurnsTheRootAndPreserveCadLeavesIt()
    {
        var dir = TestFiles.NewDir();
        TestFiles.ExportDemo(Path.Combine(dir, "z.midaNex"));
        TestFiles.ExportDemo(Path.Combine(dir, "p.midaNex"), coordinates: CoordinateSystemPreset.PreserveCad);

        var zUp = MidaNexJson.Deserialize<CadSceneIR>(TestFiles.ReadEntry(Path.Combine(dir, "z.midaNex"), "drive.json"))!;
        var kept = MidaNexJson.Deserialize<CadSceneIR>(TestFiles.ReadEntry(Path.Combine(dir, "p.midaNex"), "drive.json"))!;
        // Column-major matrix: Y maps to (0,0,-1) and Z to (0,1,0), turning a Z-up model Y-up.
        // `PreserveCad` writes no transform.
        Assert.Equal(new double[] { 1, 0, 0, 0, 0, 0, -1, 0, 0, 1, 0, 0, 0, 0, 0, 1 }, zUp.Root.Transform);
        Assert.Null(kept.Root.Transform);
    }

    [Fact]
    public void AGlbOfASceneWithoutMaterialsPointsToNone()
    {
        // A single triangle with no materials in the scene.
        var scene = new CadSceneIR { Root = new DriveNode { Name = "Part", Model = "tri" } };
        scene.Prototypes.Add(new CadMeshPrototype { Id = "tri", Geometry = new DriveGeometry { Positions = new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, Triangles = new[] { 0, 1, 2 } } });

        var json = TestFiles.GlbJson(SimpleGlbWriter.FromScene(scene));

        // The index data is the third accessor, and no material key is written when the scene has
        // none.
        Assert.Contains("\"indices\":2", json);
        Assert.DoesNotContain("\"material\"", json);
    }

    [Fact]
    public void ExtractingAFileThatIsNotAZipThrows()
    {
        var path = Path.Combine(TestFiles.NewDir(), "bad.midaNex");
        File.WriteAllText(path, "not a zip");
        // `InvalidDataException` is what `System.IO.Compression` throws when a file is not a zip
        // archive.
        Assert.Throws<InvalidDataException>(() => MidaNexPackage.ExtractToDirectory(path, null));
    }

    /// <summary>The demo scene with a native export that writes the given GLB or fails.</summary>
    private sealed class NativeAdapter(byte[]? glb, string? error, bool throws = false) : ICADAdapter
    {
        private readonly DemoCadAdapter _demo = new("DemoAssembly");

        /// <summary>
        /// Throwing here fails the run before any archive is written.
        /// </summary>
        public CadDocumentInfo GetActiveDocument() => throws ? throw new InvalidOperationException("no document") : _demo.GetActiveDocument();

        /// <summary>
        /// The message is always the given error. A file is written, and true returned, only when a
        /// GLB was given.
        /// </summary>
        public bool TryNativeGltfExport(string glbPath, ExportOptions options, out string? message)
        {
            message = error;
            if (glb != null) File.WriteAllBytes(glbPath, glb);
            return glb != null;
        }

        public CadSceneIR ExtractScene(ExportOptions options, IProgress<ExportProgress>? progress) => _demo.ExtractScene(options, progress);
    }
}
