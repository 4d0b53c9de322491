using System;
using System.Collections.Generic;
using System.Linq;
using MidaNex.Core.Models;

namespace MidaNex.Core.Adapters;

/// <summary>
/// A small assembly computed in code, with no CAD behind it: a base plate, two pillars sharing one
/// prototype and a cap, in Z-up CAD coordinates.
/// </summary>
public sealed class DemoCadAdapter : ICADAdapter
{
    private readonly string _name;

    public DemoCadAdapter(string name)
    {
        _name = name;
    }

    public CadDocumentInfo GetActiveDocument() => new() { Name = _name, Is3D = true };

    public bool TryNativeGltfExport(string glbPath, ExportOptions options, out string? error)
    {
        error = null;
        return false;
    }

    public CadSceneIR ExtractScene(ExportOptions options, IProgress<ExportProgress>? progress)
    {
        progress?.Report(new ExportProgress { Percent = 20, Stage = "Building demo scene", Detail = _name });

        var materials = new List<DriveMaterial>
        {
            Material("Steel", 0.62, 0.65, 0.70, 0.8, 0.35),
            Material("Accent", 0.01, 0.41, 0.63, 0.1, 0.5),
            Material("Rubber", 0.12, 0.13, 0.15, 0.0, 0.9),
        };

        // Prototype 0 is the box -1..1 that TFlexCadAdapter also scales into its placeholders.
        var hex = Enumerable.Range(0, 6)
            .Select(i => (x: (float)Math.Cos(i * Math.PI / 3), y: (float)Math.Sin(i * Math.PI / 3))).ToArray();
        var prism = new List<float[]>
        {
            Enumerable.Reverse(hex).SelectMany(p => new[] { p.x, p.y, -1f }).ToArray(),
            hex.SelectMany(p => new[] { p.x, p.y, 1f }).ToArray(),
        };
        for (int i = 0; i < 6; i++)
        {
            var (a, b) = (hex[i], hex[(i + 1) % 6]);
            prism.Add(new[] { a.x, a.y, -1f, b.x, b.y, -1f, b.x, b.y, 1f, a.x, a.y, 1f });
        }
        var prototypes = new List<CadMeshPrototype>
        {
            Prototype("box", "Steel",
                new[] { -1f, -1f, -1f, -1f, 1f, -1f, 1f, 1f, -1f, 1f, -1f, -1f },
                new[] { -1f, -1f, 1f, 1f, -1f, 1f, 1f, 1f, 1f, -1f, 1f, 1f },
                new[] { -1f, -1f, -1f, 1f, -1f, -1f, 1f, -1f, 1f, -1f, -1f, 1f },
                new[] { 1f, -1f, -1f, 1f, 1f, -1f, 1f, 1f, 1f, 1f, -1f, 1f },
                new[] { 1f, 1f, -1f, -1f, 1f, -1f, -1f, 1f, 1f, 1f, 1f, 1f },
                new[] { -1f, 1f, -1f, -1f, -1f, -1f, -1f, -1f, 1f, -1f, 1f, 1f }),
            Prototype("pillar", "Accent", prism.ToArray()),
            Prototype("cap", "Rubber",
                new[] { -1f, -1f, -1f, -1f, 1f, -1f, 1f, 1f, -1f, 1f, -1f, -1f },
                new[] { -1f, -1f, -1f, 1f, -1f, -1f, 0f, 0f, 1f },
                new[] { 1f, -1f, -1f, 1f, 1f, -1f, 0f, 0f, 1f },
                new[] { 1f, 1f, -1f, -1f, 1f, -1f, 0f, 0f, 1f },
                new[] { -1f, 1f, -1f, -1f, -1f, -1f, 0f, 0f, 1f }),
        };

        var children = new List<DriveNode>
        {
            Part("Base", "box", 3, 2, 0.25, 0, 0, 0.25),
            Part("Pillar_1", "pillar", 0.4, 0.4, 1, -2, 0, 1.5),
            Part("Pillar_2", "pillar", 0.4, 0.4, 1, 2, 0, 1.5),
            Part("Cap", "cap", 0.8, 0.8, 0.6, 0, 0, 1.1),
        };

        return new CadSceneIR
        {
            Document = GetActiveDocument(),
            Materials = materials,
            Prototypes = prototypes,
            Root = new DriveNode
            {
                Name = _name,
                Children = children,
                UserData = new Dictionary<string, string> { ["source"] = "MidaNex demo" },
            },
            TriangleCount = prototypes.Sum(p => p.Geometry.Triangles.Length / 3),
            Metadata = new Dictionary<string, string>
            {
                ["lod"] = options.Lod.ToString(),
                ["cad"] = "MidaNex demo",
            },
        };
    }

    private static DriveMaterial Material(string name, double r, double g, double b, double metallic, double roughness) =>
        new() { Name = name, Pbr = new DrivePbr { BaseColor = new[] { r, g, b, 1.0 }, Metallic = metallic, Roughness = roughness } };

    /// <summary>
    /// Places a prototype by scale and translation, as a column-major matrix.
    /// </summary>
    private static DriveNode Part(string name, string model, double sx, double sy, double sz, double tx, double ty, double tz) =>
        new()
        {
            Name = name,
            Model = model,
            Transform = new[] { sx, 0, 0, 0, 0, sy, 0, 0, 0, 0, sz, 0, tx, ty, tz, 1 },
        };

    /// <summary>
    /// Flat-shaded mesh from convex faces given as counter-clockwise corner lists (x, y, z each),
    /// fanned into triangles with one normal per face.
    /// </summary>
    private static CadMeshPrototype Prototype(string id, string appearance, params float[][] faces)
    {
        var positions = new List<float>();
        var normals = new List<float>();
        var triangles = new List<int>();
        foreach (var f in faces)
        {
            int first = positions.Count / 3;
            float ux = f[3] - f[0], uy = f[4] - f[1], uz = f[5] - f[2];
            float vx = f[6] - f[0], vy = f[7] - f[1], vz = f[8] - f[2];
            float nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
            float len = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
            positions.AddRange(f);
            for (int i = 0; i < f.Length / 3; i++) normals.AddRange(new[] { nx / len, ny / len, nz / len });
            for (int i = 2; i < f.Length / 3; i++) triangles.AddRange(new[] { first, first + i - 1, first + i });
        }

        var bbox = new double[6];
        for (int k = 0; k < 3; k++)
        {
            var axis = positions.Where((_, i) => i % 3 == k).ToArray();
            bbox[k] = axis.Min();
            bbox[k + 3] = axis.Max();
        }
        return new CadMeshPrototype
        {
            Id = id,
            Geometry = new DriveGeometry
            {
                Positions = positions.ToArray(),
                Normals = normals.ToArray(),
                Triangles = triangles.ToArray(),
                AppearanceName = appearance,
            },
            BBox = bbox,
        };
    }
}
