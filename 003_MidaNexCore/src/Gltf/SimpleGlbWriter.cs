/*
 * Writes a CadSceneIR as one GLB holding positions, normals and 32-bit indices. FromScene first
 * lists materials in ir.Materials order. It then appends each prototype's vertex data to one
 * binary stream, with three bufferViews, three accessors and a one-primitive mesh apiece, and
 * records the mesh index under the prototype Id. BuildNodes then walks the DriveNode tree and
 * gives a mesh to each node whose Model matches a recorded Id. Finally the JSON and binary are
 * wrapped in the GLB header and chunks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MidaNex.Core.Models;

namespace MidaNex.Core.Gltf;

/// <summary>
/// 将主线 <see cref="CadSceneIR"/> 写成单文件二进制 GLB（仅 POSITION/NORMAL/indices）。
/// 用于离线回退。
/// </summary>
public static class SimpleGlbWriter
{
    public static byte[] FromScene(CadSceneIR ir)
    {
        var bin = new MemoryStream();
        var bufferViews = new List<object>();
        var accessors = new List<object>();
        var meshes = new List<object>();
        var materials = new List<object>();
        var nodes = new List<object>();
        var meshIndexByProto = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // Materials keep their ir.Materials order, so a glTF material index equals its list index,
        // which ResolveMaterialIndex relies on. A three-component base color gets alpha 1.0.
        for (int mi = 0; mi < ir.Materials.Count; mi++)
        {
            var m = ir.Materials[mi];
            var bc = m.Pbr.BaseColor;
            materials.Add(new
            {
                name = m.Name,
                pbrMetallicRoughness = new
                {
                    baseColorFactor = new[] { bc[0], bc[1], bc[2], bc.Length > 3 ? bc[3] : 1.0 },
                    metallicFactor = m.Pbr.Metallic,
                    roughnessFactor = m.Pbr.Roughness
                }
            });
        }

        foreach (var proto in ir.Prototypes)
        {
            var g = proto.Geometry;
            // Prototypes with no positions or no triangles get no mesh and no entry in
            // meshIndexByProto, so nodes naming them carry no mesh.
            if (g.Positions.Length == 0 || g.Triangles.Length == 0) continue;
            Align4(bin);
            int posOffset = (int)bin.Length;
            WriteFloats(bin, g.Positions);
            int posLen = g.Positions.Length * 4;
            // Supplied normals are kept only when there is one normal value per position value;
            // otherwise flat normals are computed from the triangles.
            var normals = (g.Normals != null && g.Normals.Length == g.Positions.Length)
                ? g.Normals
                : GenerateFlatNormals(g.Positions, g.Triangles);
            Align4(bin);
            int nrmOffset = (int)bin.Length;
            WriteFloats(bin, normals);
            int nrmLen = normals.Length * 4;
            Align4(bin);
            int idxOffset = (int)bin.Length;
            WriteIndices(bin, g.Triangles);
            int idxLen = g.Triangles.Length * 4;

            // Each kept prototype adds views in a fixed order: positions, normals, indices.
            // Targets 34962 and 34963 are the glTF codes for vertex and index buffers.
            int bvIdxPos = bufferViews.Count;
            bufferViews.Add(new { buffer = 0, byteOffset = posOffset, byteLength = posLen, target = 34962 });
            int bvIdxNrm = bufferViews.Count;
            bufferViews.Add(new { buffer = 0, byteOffset = nrmOffset, byteLength = nrmLen, target = 34962 });
            int bvIdxIdx = bufferViews.Count;
            bufferViews.Add(new { buffer = 0, byteOffset = idxOffset, byteLength = idxLen, target = 34963 });

            // glTF requires min and max on POSITION accessors, and componentType 5126 is 32-bit
            // float.
            var (pmin, pmax) = Bounds(g.Positions);
            int accPos = accessors.Count;
            accessors.Add(new
            {
                bufferView = bvIdxPos,
                componentType = 5126,
                count = g.Positions.Length / 3,
                type = "VEC3",
                min = pmin,
                max = pmax
            });
            int accNrm = accessors.Count;
            accessors.Add(new { bufferView = bvIdxNrm, componentType = 5126, count = normals.Length / 3, type = "VEC3" });
            int accIdx = accessors.Count;
            // 5125 is unsigned 32-bit int; count is the number of indices, three per triangle, not
            // the number of triangles.
            accessors.Add(new { bufferView = bvIdxIdx, componentType = 5125, count = g.Triangles.Length, type = "SCALAR" });

            int meshIdx = meshes.Count;
            meshes.Add(new
            {
                name = proto.Id,
                primitives = new[]
                {
                    new
                    {
                        attributes = new { POSITION = accPos, NORMAL = accNrm },
                        indices = accIdx,
                        material = ResolveMaterialIndex(g.AppearanceName)
                    }
                }
            });
            // Ids match ignoring case, and a later prototype with the same Id replaces the earlier
            // mapping, so nodes use the last mesh.
            meshIndexByProto[proto.Id] = meshIdx;
        }

        // Nodes are built after every mesh exists, since BuildNodes looks meshes up by prototype
        // Id, and the returned root is the scene's only top node.
        int rootNodeIndex = BuildNodes(ir.Root, nodes, meshIndexByProto);

        var gltf = new Dictionary<string, object?>
        {
            ["asset"] = new { version = "2.0", generator = "MidaNex.Core.SimpleGlbWriter" },
            ["buffers"] = new[] { new { byteLength = (int)bin.Length } },
            ["bufferViews"] = bufferViews,
            ["accessors"] = accessors,
            ["materials"] = materials,
            ["meshes"] = meshes,
            ["nodes"] = nodes,
            ["scenes"] = new[] { new { nodes = new[] { rootNodeIndex } } },
            ["scene"] = 0
        };

        // A null material index is left out, so the primitive takes glTF's default material.
        var jsonStr = JsonSerializer.Serialize(gltf, new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
        var jsonBytes = Encoding.UTF8.GetBytes(jsonStr);
        int jsonPad = (4 - (jsonBytes.Length % 4)) % 4;
        // Every write into bin is Align4 padding or a 4-byte value, so binPad is 0; with no kept
        // prototypes the buffer is 0 bytes.
        int binPad = (4 - ((int)bin.Length % 4)) % 4;
        int totalLength = 12 + 8 + jsonBytes.Length + jsonPad + 8 + (int)bin.Length + binPad;

        using var outMs = new MemoryStream(totalLength);
        using var w = new BinaryWriter(outMs);
        // Same layout as GltfToGlbConverter.FromGltfJson: magic glTF, version 2, total length, a
        // JSON chunk padded with spaces, then a BIN chunk padded with zeros.
        w.Write(0x46546C67u);
        w.Write(2);
        w.Write(totalLength);
        w.Write(jsonBytes.Length + jsonPad);
        w.Write(0x4E4F534A);
        w.Write(jsonBytes);
        for (int i = 0; i < jsonPad; i++) w.Write((byte)0x20);
        w.Write((int)bin.Length + binPad);
        w.Write(0x004E4942);
        w.Write(bin.ToArray());
        for (int i = 0; i < binPad; i++) w.Write((byte)0);
        return outMs.ToArray();

        // Uses the first material whose name matches the appearance, ignoring case. A missing
        // appearance name, or one that matches nothing, falls back to material 0.
        int? ResolveMaterialIndex(string? appearanceName)
        {
            // With no materials there is no index to point to.
            if (ir.Materials.Count == 0) return null;
            if (string.IsNullOrEmpty(appearanceName)) return 0;
            for (int i = 0; i < ir.Materials.Count; i++)
            {
                if (string.Equals(ir.Materials[i].Name, appearanceName, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return 0;
        }
    }

    /// <summary>leaf 节点引用其 prototype 的 mesh 索引；中间节点不写 mesh（与 gltfjsx 空组一致，保留矩阵）。</summary>
    private static int BuildNodes(DriveNode node, List<object> nodes, Dictionary<string, int> meshIndexByProto)
    {
        // Children are built first, so nodes fill in post-order: each child gets a lower index
        // than its parent, and the root is added last. The returned value is this node's index in
        // nodes.
        var childIndices = new List<int>();
        if (node.Children != null)
        {
            foreach (var ch in node.Children)
                childIndices.Add(BuildNodes(ch, nodes, meshIndexByProto));
        }

        object? meshRef = null;
        // A Model naming no written mesh, such as a skipped empty prototype, leaves the node as an
        // empty group.
        if (!string.IsNullOrEmpty(node.Model) && meshIndexByProto.TryGetValue(node.Model!, out var mi))
            meshRef = mi;

        // A 16-value Transform is written as the matrix unchanged; null or any other length gets
        // the identity. Non-empty UserData becomes the node's extras.
        var nodeObj = new Dictionary<string, object?>
        {
            ["name"] = node.Name,
            ["matrix"] = node.Transform != null && node.Transform.Length == 16
                ? node.Transform
                : new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }
        };
        if (meshRef != null) nodeObj["mesh"] = meshRef;
        if (childIndices.Count > 0) nodeObj["children"] = childIndices.ToArray();
        if (node.UserData != null && node.UserData.Count > 0)
            nodeObj["extras"] = node.UserData;

        int index = nodes.Count;
        nodes.Add(nodeObj);
        return index;
    }

    private static void Align4(Stream s)
    {
        // Pads with zeros to the next multiple of 4: a length of 13 gets 3 bytes, and 16 gets
        // none.
        long pad = (4 - (s.Length % 4)) % 4;
        for (int i = 0; i < pad; i++) s.WriteByte(0);
    }

    private static void WriteFloats(Stream s, float[] data)
    {
        var buf = new byte[4];
        // Writes four bytes per float through one reused buffer, matching the posLen and nrmLen
        // sums.
        foreach (var f in data)
        {
            BitConverter.GetBytes(f).CopyTo(buf, 0);
            s.Write(buf, 0, 4);
        }
    }

    private static void WriteIndices(Stream s, int[] data)
    {
        var buf = new byte[4];
        foreach (var i in data)
        {
            // Each index is cast to uint to match the unsigned 32-bit component type declared for
            // indices.
            BitConverter.GetBytes((uint)i).CopyTo(buf, 0);
            s.Write(buf, 0, 4);
        }
    }

    private static (float[] min, float[] max) Bounds(float[] pos)
    {
        var min = new[] { float.MaxValue, float.MaxValue, float.MaxValue };
        var max = new[] { float.MinValue, float.MinValue, float.MinValue };
        // Walks whole x,y,z triples, so a trailing partial triple is ignored.
        for (int i = 0; i + 2 < pos.Length; i += 3)
        {
            for (int k = 0; k < 3; k++)
            {
                min[k] = Math.Min(min[k], pos[i + k]);
                max[k] = Math.Max(max[k], pos[i + k]);
            }
        }
        return (min, max);
    }

    private static float[] GenerateFlatNormals(float[] pos, int[] tris)
    {
        var n = new float[pos.Length];
        // Each triangle's normal is the cross product of edges a→b and a→c, normalized unless near
        // zero; (0,0,0),(1,0,0),(0,1,0) gives (0,0,1). Shared vertices keep the normal of the last
        // triangle touching them, and unused vertices stay (0,0,0).
        for (int i = 0; i + 2 < tris.Length; i += 3)
        {
            int a = tris[i] * 3, b = tris[i + 1] * 3, c = tris[i + 2] * 3;
            float ax = pos[b] - pos[a], ay = pos[b + 1] - pos[a + 1], az = pos[b + 2] - pos[a + 2];
            float bx = pos[c] - pos[a], by = pos[c + 1] - pos[a + 1], bz = pos[c + 2] - pos[a + 2];
            float nx = ay * bz - az * by, ny = az * bx - ax * bz, nz = ax * by - ay * bx;
            float len = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (len > 1e-8f) { nx /= len; ny /= len; nz /= len; }
            foreach (var idx in new[] { a, b, c })
            {
                n[idx] = nx; n[idx + 1] = ny; n[idx + 2] = nz;
            }
        }
        return n;
    }
}
