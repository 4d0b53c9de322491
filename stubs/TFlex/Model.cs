// Plain stand-in for the T-FLEX CAD document model: documents of operations whose bodies hold the
// triangles the host side gives them, and a glTF 2.0 export of those bodies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using TFlex.Configuration;
using TFlex.Model.Model3D;
using TFlex.Model.Model3D.Geometry;

namespace TFlex.Configuration
{
    public enum FacetType { Coarse, Normal, Fine }
}

namespace TFlex.Model.Model3D.Geometry
{
    public sealed class Point3D
    {
        public Point3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public sealed class Direction
    {
        public Direction(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public sealed class FacetTriangle
    {
        public Point3D P1 { get; set; }
        public Point3D P2 { get; set; }
        public Point3D P3 { get; set; }
        public Direction N1 { get; set; }
        public Direction N2 { get; set; }
        public Direction N3 { get; set; }
    }

    public sealed class FacetMesh : IEnumerable<FacetTriangle>
    {
        private readonly List<FacetTriangle> _triangles;

        public FacetMesh(IEnumerable<FacetTriangle> triangles) { _triangles = triangles.ToList(); }

        public int Count => _triangles.Count;
        public IEnumerator<FacetTriangle> GetEnumerator() => _triangles.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace TFlex.Model.Model3D
{
    public class BaseBody
    {
        private readonly List<FacetTriangle> _triangles;

        public BaseBody(IEnumerable<FacetTriangle> triangles) { _triangles = triangles.ToList(); }

        /// <summary>The body's triangles; the stand-in keeps one tessellation whatever the tolerance.</summary>
        public FacetMesh Facet(double tolerance, bool normals, bool merge) => new FacetMesh(_triangles);
    }

    public sealed class ModelBody : BaseBody
    {
        public ModelBody(IEnumerable<FacetTriangle> triangles) : base(triangles) { }
    }

    public sealed class ModelSolid
    {
        private readonly ModelBody[] _bodies;

        public ModelSolid(params ModelBody[] bodies) { _bodies = bodies; }

        public int Length => _bodies.Length;
        public ModelBody this[int index] => _bodies[index];
    }

    public sealed class OperationGeometry
    {
        public ModelSolid Solid { get; set; }
    }

    public class Object3D : ModelObject
    {
        public bool VisibleInScene { get; set; } = true;
    }

    public class Operation : Object3D
    {
        public string DisplayName { get; set; }
        public OperationGeometry Geometry { get; } = new OperationGeometry();
    }

    public static class Document3D
    {
        public static IEnumerable<Operation> GetOperations(Document document) => document.Operations;
        public static IEnumerable<ModelObject> GetFragments3D(Document document) => document.Fragments3D;
    }
}

namespace TFlex.Model
{
    public class ModelObject
    {
        private static int _nextId;

        public string Name { get; set; }
        public bool Visible { get; set; } = true;
        public int ObjectId { get; } = ++_nextId;
    }

    public sealed class Document
    {
        public string FileName { get; set; }
        public List<Operation> Operations { get; } = new List<Operation>();
        public List<ModelObject> Fragments3D { get; } = new List<ModelObject>();
        public List<Plugin> Plugins { get; } = new List<Plugin>();

        public void AttachPlugin(Plugin plugin) => Plugins.Add(plugin);
    }

    public enum TextureExportMode { DontSave, SaveInDirectory }

    public class ExportToFacet
    {
        public enum SimplificationType { DontSimplify, Simplify }

        public FacetType Facet { get; set; }
        public bool UniformMesh { get; set; }
        public SimplificationType Simplification { get; set; }
        public double FacePlaneAngle { get; set; }
        public double EdgeChordAngle { get; set; }
        public double FaceTolerance { get; set; }
        public double EdgeTolerance { get; set; }
    }

    /// <summary>
    /// Writes the document's bodies as glTF 2.0: one node and mesh per body with positions and
    /// normals. A .gltf with its .bin beside it, or with Archive a zip of the two.
    /// </summary>
    public sealed class ExportToGltf2 : ExportToFacet
    {
        private readonly Document _document;

        public ExportToGltf2(Document document) { _document = document; }

        public TextureExportMode ExportTextures { get; set; }
        public bool ExportMaterials { get; set; }
        public bool ExportDecorations { get; set; }
        public bool ExportSections { get; set; }
        public bool ExportModelEdges { get; set; }
        public bool Archive { get; set; }
        public bool ExportVisibleOnly { get; set; }

        /// <summary>False when the document has no body to export.</summary>
        public bool Export(string path)
        {
            // Only the face tolerance and ExportVisibleOnly are read here. Every body gets the one
            // default material. The texture, material, decoration, section, edge, facet-type and
            // simplification settings are ignored, unlike the host's own exporter, which takes
            // them.
            var bin = new MemoryStream();
            var writer = new BinaryWriter(bin);
            var views = new List<string>();
            var accessors = new List<string>();
            var meshes = new List<string>();
            var nodes = new List<string>();
            foreach (var op in Document3D.GetOperations(_document))
            {
                if (ExportVisibleOnly && !(op.Visible && op.VisibleInScene)) continue;
                var solid = op.Geometry.Solid;
                for (int b = 0; solid != null && b < solid.Length; b++)
                {
                    var triangles = solid[b].Facet(FaceTolerance, true, true).ToList();
                    if (triangles.Count == 0) continue;
                    var points = triangles.SelectMany(t => new[] { t.P1, t.P2, t.P3 }).ToList();
                    var normals = triangles.SelectMany(t => new[] { t.N1, t.N2, t.N3 }).ToList();
                    int count = points.Count;
                    views.Add(F("{{\"buffer\":0,\"byteOffset\":{0},\"byteLength\":{1}}}", bin.Length, count * 12));
                    foreach (var p in points) { writer.Write((float)p.X); writer.Write((float)p.Y); writer.Write((float)p.Z); }
                    views.Add(F("{{\"buffer\":0,\"byteOffset\":{0},\"byteLength\":{1}}}", bin.Length, count * 12));
                    foreach (var n in normals) { writer.Write((float)n.X); writer.Write((float)n.Y); writer.Write((float)n.Z); }
                    accessors.Add(F("{{\"bufferView\":{0},\"componentType\":5126,\"count\":{1},\"type\":\"VEC3\",\"min\":[{2},{3},{4}],\"max\":[{5},{6},{7}]}}",
                        views.Count - 2, count, points.Min(p => (float)p.X), points.Min(p => (float)p.Y), points.Min(p => (float)p.Z),
                        points.Max(p => (float)p.X), points.Max(p => (float)p.Y), points.Max(p => (float)p.Z)));
                    accessors.Add(F("{{\"bufferView\":{0},\"componentType\":5126,\"count\":{1},\"type\":\"VEC3\"}}", views.Count - 1, count));
                    meshes.Add(F("{{\"primitives\":[{{\"attributes\":{{\"POSITION\":{0},\"NORMAL\":{1}}},\"material\":0}}]}}",
                        accessors.Count - 2, accessors.Count - 1));
                    nodes.Add(F("{{\"name\":\"{0}\",\"mesh\":{1}}}", (op.Name ?? "Body").Replace("\\", "\\\\").Replace("\"", "\\\""), meshes.Count - 1));
                }
            }
            if (nodes.Count == 0) return false;
            writer.Flush();

            var binBytes = bin.ToArray();
            var uri = Path.GetFileNameWithoutExtension(path) + ".bin";
            var json = "{\"asset\":{\"version\":\"2.0\",\"generator\":\"T-FLEX CAD stand-in\"},\"scene\":0,"
                + F("\"scenes\":[{{\"nodes\":[{0}]}}],", nodes.Count)
                // glTF is Y-up and the CAD Z-up: a root node turns the bodies -90° about X.
                + "\"nodes\":[" + string.Join(",", nodes) + ",{\"name\":\"Root\",\"matrix\":[1,0,0,0,0,0,-1,0,0,1,0,0,0,0,0,1],"
                + "\"children\":[" + string.Join(",", Enumerable.Range(0, nodes.Count)) + "]}],\"meshes\":[" + string.Join(",", meshes) + "],"
                + "\"materials\":[{\"name\":\"Default\",\"pbrMetallicRoughness\":{\"baseColorFactor\":[0.72,0.74,0.76,1],\"metallicFactor\":0.35,\"roughnessFactor\":0.45}}],"
                + "\"accessors\":[" + string.Join(",", accessors) + "],\"bufferViews\":[" + string.Join(",", views) + "],"
                + F("\"buffers\":[{{\"byteLength\":{0},\"uri\":\"{1}\"}}]}}", binBytes.Length, uri);

            if (!Archive)
            {
                File.WriteAllText(path, json, new UTF8Encoding(false));
                File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(path)!, uri), binBytes);
                return true;
            }
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                using (var s = new StreamWriter(zip.CreateEntry(Path.GetFileNameWithoutExtension(path) + ".gltf").Open()))
                    s.Write(json);
                using (var s = zip.CreateEntry(uri).Open())
                    s.Write(binBytes, 0, binBytes.Length);
            }
            return true;
        }

        private static string F(string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);
    }
}
