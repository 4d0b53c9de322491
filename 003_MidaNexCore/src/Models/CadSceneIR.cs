using System;
using System.Collections.Generic;

namespace MidaNex.Core.Models;

public sealed class CadDocumentInfo
{
    public string Name { get; set; } = "";
    public string? FilePath { get; set; }
    public bool Is3D { get; set; }
}

/// <summary>
/// The scene an adapter extracts: shared mesh prototypes and a node tree that places them.
/// </summary>
public sealed class CadSceneIR
{
    public CadDocumentInfo Document { get; set; } = new();
    public List<DriveMaterial> Materials { get; set; } = new();
    public List<CadMeshPrototype> Prototypes { get; set; } = new();
    public DriveNode Root { get; set; } = new();
    public int TriangleCount { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = new();
}

public sealed class CadMeshPrototype
{
    public string Id { get; set; } = "";
    public DriveGeometry Geometry { get; set; } = new();
    /// <summary>minX, minY, minZ, maxX, maxY, maxZ.</summary>
    public double[] BBox { get; set; } = Array.Empty<double>();
}

public sealed class DriveNode
{
    public string Name { get; set; } = "";
    /// <summary>Id of the prototype this node shows, or null for a plain group.</summary>
    public string? Model { get; set; }
    public string? Appearance { get; set; }
    /// <summary>16 values, column-major as in glTF; null means identity.</summary>
    public double[]? Transform { get; set; }
    public List<DriveNode>? Children { get; set; }
    public Dictionary<string, string>? UserData { get; set; }
}

public sealed class DriveGeometry
{
    public float[] Positions { get; set; } = Array.Empty<float>();
    public float[]? Normals { get; set; }
    public int[] Triangles { get; set; } = Array.Empty<int>();
    public string? AppearanceName { get; set; }
}

public sealed class DriveMaterial
{
    public string Name { get; set; } = "";
    public DrivePbr Pbr { get; set; } = new();
}

public sealed class DrivePbr
{
    /// <summary>RGBA, 0..1.</summary>
    public double[] BaseColor { get; set; } = { 1, 1, 1, 1 };
    public double Metallic { get; set; }
    public double Roughness { get; set; }
}
