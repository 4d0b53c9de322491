/*
 * Checks that GltfToGlbConverter.FromFile turns a glTF into a single GLB when its one buffer comes
 * from a neighbouring file, a base64 data URI or a zip archive. It also checks that FromFile
 * throws for input it cannot parse and for a buffer path that leads out of the model's folder.
 * Every accepted case goes through AssertGlb with the same 12 bytes.
 */
using System.IO.Compression;
using System.Text;
using MidaNex.Core.Gltf;
using Xunit;

namespace MidaNex.Tests.Core;

public class GltfToGlbConverterTests
{
    /// <summary>
    /// Holds bytes 1 to 12, so the BIN chunk comparison in AssertGlb catches reordered or dropped
    /// bytes.
    /// </summary>
    private static readonly byte[] Buffer = Enumerable.Range(1, 12).Select(i => (byte)i).ToArray();

    /// <summary>
    /// Describes one 12-byte buffer and one view covering its bytes 4 to 11, and pastes the uri in
    /// unescaped.
    /// </summary>
    private static string Gltf(string uri) =>
        "{\"asset\":{\"version\":\"2.0\"},\"buffers\":[{\"byteLength\":12,\"uri\":\"" + uri + "\"}]," +
        "\"bufferViews\":[{\"buffer\":0,\"byteOffset\":4,\"byteLength\":8}]}";

    /// <summary>A GLB with the buffer as its BIN chunk, the view kept at its offset.</summary>
    private static void AssertGlb(byte[] glb)
    {
        Assert.Equal("glTF", Encoding.ASCII.GetString(glb, 0, 4));
        // Offset 8 of the GLB header holds the total file length, which must equal the array
        // length.
        Assert.Equal(glb.Length, BitConverter.ToInt32(glb, 8));
        var json = TestFiles.GlbJson(glb);
        Assert.Contains("\"byteLength\":12", json);
        Assert.Contains("\"byteOffset\":4", json);
        Assert.DoesNotContain("uri", json);
        // 12 is a multiple of 4, so no chunk padding follows the buffer and it must be the last 12
        // bytes.
        Assert.Equal(Buffer, glb.Skip(glb.Length - 12).ToArray());
    }

    [Fact]
    public void ConvertsExternalBufferDataUriAndZip()
    {
        var dir = TestFiles.NewDir();
        File.WriteAllBytes(Path.Combine(dir, "model.bin"), Buffer);
        File.WriteAllText(Path.Combine(dir, "external.gltf"), Gltf("model.bin"));
        AssertGlb(GltfToGlbConverter.FromFile(Path.Combine(dir, "external.gltf")));

        File.WriteAllText(Path.Combine(dir, "inline.gltf"), Gltf("data:application/octet-stream;base64," + Convert.ToBase64String(Buffer)));
        AssertGlb(GltfToGlbConverter.FromFile(Path.Combine(dir, "inline.gltf")));

        var zipPath = Path.Combine(dir, "model.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            // The buffer's relative uri has to resolve beside the .gltf entry inside scene/, not
            // at the archive root.
            using (var w = new StreamWriter(zip.CreateEntry("scene/model.gltf").Open())) w.Write(Gltf("model.bin"));
            using (var s = zip.CreateEntry("scene/model.bin").Open()) s.Write(Buffer, 0, Buffer.Length);
        }
        AssertGlb(GltfToGlbConverter.FromFile(zipPath));
    }

    [Fact]
    public void RejectsWhatItCannotRead()
    {
        var dir = TestFiles.NewDir();
        File.WriteAllBytes(Path.Combine(dir, "model.obj"), Encoding.ASCII.GetBytes("v 0 0 0"));
        var ex = Assert.Throws<InvalidDataException>(() => GltfToGlbConverter.FromFile(Path.Combine(dir, "model.obj")));
        Assert.Contains("'v 0 0 0'", ex.Message);

        // The "../" uri is expected to be refused even though the file exists, here written to the
        // temp folder above dir.
        File.WriteAllText(Path.Combine(dir, "missing.gltf"), Gltf("../outside.bin"));
        File.WriteAllBytes(Path.Combine(dir, "..", "outside.bin"), Buffer);
        Assert.Throws<FileNotFoundException>(() => GltfToGlbConverter.FromFile(Path.Combine(dir, "missing.gltf")));
    }
}
