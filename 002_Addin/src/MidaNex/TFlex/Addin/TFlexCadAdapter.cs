/*
 * Turns an open T-FLEX document either into a GLB file or into a scene description made of
 * materials, mesh prototypes and a node tree. TryNativeGltfExport runs the CAD's own glTF exporter
 * in a temporary folder, converts what it writes to GLB, and checks the GLB header before saving.
 * ExtractScene instead walks the document's operations, tessellates each solid body into flat
 * position, normal and index arrays, and wraps each body as a prototype plus a node that
 * references it. Both paths read the document given to the constructor and map the same LOD preset
 * to tessellation settings through the private helpers. When nothing can be tessellated,
 * ExtractScene adds placeholder meshes, so a returned scene has at least one prototype.
 */
using MidaNex.Core.Adapters;
using MidaNex.Core.Gltf;
using MidaNex.Core.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TFlex.Model;
using TFlex.Model.Model3D;
using TFlex.Model.Model3D.Geometry;
using TFlex.Configuration;
using CadFacetType = TFlex.Configuration.FacetType;
using CadPoint3D = TFlex.Model.Model3D.Geometry.Point3D;
using CadDirection = TFlex.Model.Model3D.Geometry.Direction;
using CadFacetMesh = TFlex.Model.Model3D.Geometry.FacetMesh;
using CadFacetTriangle = TFlex.Model.Model3D.Geometry.FacetTriangle;

namespace MidaNex.TFlex.Addin;

/// <summary>
/// Native T-FLEX CAD 18 adapter. Primary path: TFlex.Model.ExportToGltf2.
/// Fallback: Document3D → DriveWorks IR → tessellation.
/// </summary>
public sealed class TFlexCadAdapter : ICADAdapter
{
    /// <summary>
    /// The single document that every method reads from; it is set once and never replaced.
    /// </summary>
    private readonly Document _document;

    public TFlexCadAdapter(Document document)
    {
        _document = document;
    }

    public CadDocumentInfo GetActiveDocument()
    {
        // A null FileName gives Name "Document" and an empty FilePath; Is3D is reported as true
        // whatever the document holds.
        return new CadDocumentInfo
        {
            Name = Path.GetFileNameWithoutExtension(_document.FileName ?? "Document"),
            FilePath = _document.FileName ?? "",
            Is3D = true,
        };
    }

    // ── Native T-FLEX → GLB (T-FLEX own code path first) ─────────────────

    public bool TryNativeGltfExport(string glbPath, ExportOptions options, out string? error)
    {
        // Stays null on success; on failure it holds the message from the last mode that failed.
        error = null;
        string? scratch = null;
        try
        {
            // A fresh folder named with a 32-hex-digit GUID keeps concurrent exports apart; the
            // finally block deletes it on every exit path.
            scratch = Path.Combine(Path.GetTempPath(), "lf_gltf_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(scratch);
            var gltfPath = Path.Combine(scratch, "model.gltf");

            // Try both packaging modes.
            var modes = new[] { ("gltf+bin", false), ("gltf-zip", true) };
            // Modes are tried in order: a plain .gltf with side files first, then the zipped
            // archive. Only the last failure is reported.
            Exception? lastFail = null;
            foreach (var (modeLabel, archive) in modes)
            {
                try
                {
                    // Leftovers from the previous mode are cleared so the file search below cannot
                    // pick them up; failed deletes are ignored.
                    foreach (var f in Directory.GetFiles(scratch))
                        try { File.Delete(f); } catch { }

                    // Sections are left out, while materials, decorations and model edges are
                    // included. Textures are written next to the glTF only when the options ask
                    // for them.
                    var exporter = new ExportToGltf2(_document)
                    {
                        ExportTextures = options.ExportTextures ? TextureExportMode.SaveInDirectory : TextureExportMode.DontSave,
                        ExportMaterials = true,
                        ExportDecorations = true,
                        ExportSections = false,
                        ExportModelEdges = true,
                        Archive = archive,
                    };
                    exporter.ExportVisibleOnly = !options.IncludeHidden;
                    // The coarse facet level comes from the LOD preset here, and ApplyFacetQuality
                    // then sets the numeric angles and tolerances.
                    exporter.Facet = MapFacet(options.Lod);
                    exporter.UniformMesh = false;
                    exporter.Simplification = ExportToFacet.SimplificationType.DontSimplify;
                    ApplyFacetQuality(exporter, options.Lod);

                    // Archive mode writes model.zip; otherwise the target is model.gltf in the
                    // same scratch folder.
                    var exportTarget = archive ? Path.Combine(scratch, "model.zip") : gltfPath;
                    if (!exporter.Export(exportTarget))
                    {
                        lastFail = new InvalidOperationException($"{modeLabel}: Export returned false");
                        continue;
                    }

                    // The exporter may write several files (glTF, buffers, textures, zip); the one
                    // it was asked to write is taken as the main output, else the largest one over
                    // 32 bytes. Tiny or empty stubs are ignored, so a zero-length file counts as no
                    // output.
                    var foundOnDisk = Directory.GetFiles(scratch)
                        .Select(p => new FileInfo(p))
                        .Where(fi => fi.Length > 32)
                        .OrderByDescending(fi => string.Equals(fi.Name, Path.GetFileName(exportTarget), StringComparison.OrdinalIgnoreCase))
                        .ThenByDescending(fi => fi.Length)
                        .FirstOrDefault();
                    // Reached when every file is 32 bytes or smaller, or the folder is empty.
                    if (foundOnDisk is null)
                    {
                        lastFail = new InvalidOperationException($"{modeLabel}: no output file");
                        continue;
                    }

                    byte[] glbBytes;
                    try
                    {
                        // The converter gets whichever file won the selection above, so it may be
                        // handed the glTF, the zip or, when the named file is missing, the largest
                        // other file.
                        glbBytes = GltfToGlbConverter.FromFile(foundOnDisk.FullName);
                    }
                    catch (Exception convEx)
                    {
                        // Reads at most 8 leading bytes, and fewer for a short file, so the error
                        // can describe the file's magic.
                        var head = new byte[Math.Min(8, (int)foundOnDisk.Length)];
                        using (var fs = foundOnDisk.OpenRead()) fs.Read(head, 0, head.Length);
                        lastFail = new InvalidOperationException(
                            $"{modeLabel}: convert failed ({convEx.Message}), magic={GltfToGlbConverter.DescribeMagic(head)}");
                        continue;
                    }

                    // A GLB starts with the ASCII bytes "glTF". Anything under 64 bytes or with
                    // another start is rejected and the next mode is tried.
                    if (glbBytes.Length < 64 || glbBytes[0] != 'g' || glbBytes[1] != 'l'
                        || glbBytes[2] != 'T' || glbBytes[3] != 'F')
                    {
                        lastFail = new InvalidOperationException(
                            $"{modeLabel}: packed result is not GLB");
                        continue;
                    }

                    // The caller's path is written only after validation, so a failed export
                    // leaves it untouched.
                    File.WriteAllBytes(glbPath, glbBytes);
                    return true;
                }
                catch (Exception exMode)
                {
                    // The inner exception is preferred because it usually carries the underlying
                    // message when the exporter wraps one.
                    lastFail = exMode.InnerException ?? exMode;
                }
            }

            error = lastFail?.Message ?? "ExportToGltf2 failed";
            return false;
        }
        catch (Exception ex)
        {
            // This outer catch covers failures outside the mode loop, such as creating the scratch
            // folder.
            error = ex.InnerException?.Message ?? ex.Message;
            return false;
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the result or the error already
            // set.
            if (scratch is not null)
            {
                try { Directory.Delete(scratch, recursive: true); } catch { /* temp */ }
            }
        }
    }

    // ── Fallback scene IR: Document3D + Solid tessellation ───────────────

    public CadSceneIR ExtractScene(ExportOptions options, IProgress<ExportProgress>? progress)
    {
        // Progress in this method stays within 18–35 percent.
        progress?.Report(new ExportProgress { Percent = 18, Stage = "Reading T-FLEX operations" });

        // One shared material; every node this method builds refers to it by the name "Default".
        var materials = new List<DriveMaterial>
        {
            new DriveMaterial
            {
                Name = "Default",
                Pbr = new DrivePbr { BaseColor = new[] { 0.72, 0.74, 0.76, 1.0 }, Metallic = 0.35, Roughness = 0.45 },
            },
        };

        var prototypes = new List<CadMeshPrototype>();
        var children = new List<DriveNode>();
        // Only this fallback path uses the numeric body tolerance; the native path uses
        // ApplyFacetQuality instead.
        var facetTolerance = MapFacetTolerance(options.Lod);

        // bodyIndex counts emitted prototypes, giving them unique ids and names and enforcing the
        // caps below. skipped counts hidden operations and bodies that yielded no triangles.
        int bodyIndex = 0;
        int skipped = 0;

        try
        {
            IEnumerable<Operation> operations;
            try
            {
                // If the helper throws, the document's own operation list is used, filtered to
                // Operation; a null result becomes an empty sequence.
                operations = Document3D.GetOperations(_document) ?? Array.Empty<Operation>();
            }
            catch
            {
                operations = _document.Operations.OfType<Operation>();
            }

            foreach (var op in operations)
            {
                if (op is null) continue;
                try
                {
                    // An operation is skipped only when it is both a ModelObject that is not
                    // Visible and an Object3D that is not VisibleInScene. If the check throws, the
                    // operation is kept.
                    if (!options.IncludeHidden &&
                        op is ModelObject mobj && !mobj.Visible &&
                        op is Object3D o3 && !o3.VisibleInScene)
                    {
                        skipped++;
                        continue;
                    }
                }
                catch { /* keep */ }

                ModelSolid? solid = null;
                // A failure or missing geometry yields null and the operation is passed over
                // without counting it as skipped.
                try { solid = op.Geometry?.Solid; }
                catch { }

                if (solid is null || solid.Length <= 0) continue;

                for (int bi = 0; bi < solid.Length; bi++)
                {
                    ModelBody? body;
                    try { body = solid[bi]; }
                    catch { continue; }
                    if (body is null) continue;

                    // Percent is 20 plus the body count capped at 15, so the third body (index 2)
                    // reports 22 and every body from index 15 on reports 35.
                    progress?.Report(new ExportProgress
                    {
                        Percent = 20 + Math.Min(15, bodyIndex),
                        Stage = "Tessellating",
                        Detail = SafeName(op, $"Op_{bodyIndex}"),
                    });

                    var geom = TryFacetBody(body, facetTolerance);
                    // Fewer than 3 indices means no complete triangle, so the body is counted as
                    // skipped.
                    if (geom is null || geom.Triangles.Length < 3)
                    {
                        skipped++;
                        continue;
                    }

                    var protoId = $"body_{bodyIndex}";
                    var name = SafeName(op, $"Body_{bodyIndex}");
                    prototypes.Add(new CadMeshPrototype
                    {
                        Id = protoId,
                        Geometry = geom,
                        BBox = Bounds(geom.Positions),
                    });
                    // UserData records the operation's runtime type name and object id so nodes
                    // can be traced back to the document.
                    children.Add(new DriveNode
                    {
                        Name = name,
                        Model = protoId,
                        Appearance = "Default",
                        UserData = new Dictionary<string, string>
                        {
                            ["tflexType"] = op.GetType().Name,
                            ["id"] = op.ObjectId.ToString(),
                        },
                    });
                    bodyIndex++;

                    // At most 2000 bodies are emitted; the same check after the inner loop stops
                    // the outer loop too.
                    if (bodyIndex >= 2000) break;
                }

                if (bodyIndex >= 2000) break;
            }
        }
        catch (Exception ex)
        {
            // An unexpected failure ends the walk, and whatever was collected before it is kept.
            // The failure is only reported as a warning.
            progress?.Report(new ExportProgress
            {
                Percent = 30,
                Stage = "Tessellation warning",
                Detail = ex.Message,
            });
        }

        if (prototypes.Count == 0)
        {
            // Fragments-only or open parts: placeholder geometry.
            try
            {
                // Reached only when no body was tessellated, so bodyIndex is still 0. Each
                // fragment gets an identical placeholder mesh marked by the note.
                foreach (var frag in Document3D.GetFragments3D(_document))
                {
                    var name = SafeName(frag, $"Fragment_{bodyIndex}");
                    var protoId = $"frag_{bodyIndex}";
                    const string note = "placeholder-until-glb";
                    var geom = MakePlaceholderBox(1f);
                    prototypes.Add(new CadMeshPrototype
                    {
                        Id = protoId,
                        Geometry = geom,
                        BBox = new[] { -1.0, -1.0, -1.0, 1.0, 1.0, 1.0 },
                    });
                    children.Add(new DriveNode
                    {
                        Name = name,
                        Model = protoId,
                        Appearance = "Default",
                        UserData = new Dictionary<string, string>
                        {
                            ["tflexType"] = frag.GetType().Name,
                            ["note"] = note,
                        },
                    });
                    bodyIndex++;
                    // The check follows the increment, so up to 201 fragments are added (indices 0
                    // to 200).
                    if (bodyIndex > 200) break;
                }
            }
            catch { }
        }

        // This last resort names the single node after the document.
        if (prototypes.Count == 0)
        {
            prototypes.Add(new CadMeshPrototype
            {
                Id = "body",
                Geometry = MakePlaceholderBox(1f),
                BBox = new[] { -1.0, -1.0, -1.0, 1.0, 1.0, 1.0 },
            });
            children.Add(new DriveNode { Name = GetActiveDocument().Name, Model = "body", Appearance = "Default" });
        }

        progress?.Report(new ExportProgress
        {
            Percent = 35,
            Stage = "Scene IR ready",
            Detail = $"bodies={prototypes.Count}, skipped={skipped}",
        });

        // TriangleCount divides index counts by 3, which matches TryFacetBody's three indices per
        // triangle.
        return new CadSceneIR
        {
            Document = GetActiveDocument(),
            Materials = materials,
            Prototypes = prototypes,
            Root = new DriveNode
            {
                Name = GetActiveDocument().Name,
                Children = children,
                UserData = new Dictionary<string, string> { ["source"] = "T-FLEX CAD" },
            },
            TriangleCount = prototypes.Sum(p => p.Geometry.Triangles.Length / 3),
            Metadata = new Dictionary<string, string>
            {
                ["lod"] = options.Lod.ToString(),
                ["cad"] = "T-FLEX CAD 18",
                ["facetTolerance"] = facetTolerance.ToString(CultureInfo.InvariantCulture),
            },
        };
    }

    /// <summary>API-safe facet.</summary>
    private static DriveGeometry? TryFacetBody(BaseBody body, double tolerance)
    {
        // Any exception from faceting or reading triangles returns null, which the caller counts
        // as a skipped body.
        try
        {
            CadFacetMesh? mesh = body.Facet(tolerance, true, true);
            if (mesh is null || mesh.Count == 0) return null;

            // Vertices are not shared: each triangle appends three new vertices, so indices simply
            // run 0, 1, 2, 3 and so on. Capacities are sized to match (9 floats and 3 indices per
            // triangle).
            var positions = new List<float>(mesh.Count * 9);
            var normals = new List<float>(mesh.Count * 9);
            var indices = new List<int>(mesh.Count * 3);
            int vertex = 0;

            foreach (CadFacetTriangle tri in mesh)
            {
                AppendVertex(positions, normals, tri.P1, tri.N1);
                AppendVertex(positions, normals, tri.P2, tri.N2);
                AppendVertex(positions, normals, tri.P3, tri.N3);
                indices.Add(vertex++);
                indices.Add(vertex++);
                indices.Add(vertex++);
            }

            return new DriveGeometry
            {
                Positions = positions.ToArray(),
                Normals = normals.ToArray(),
                Triangles = indices.ToArray(),
                AppearanceName = "Default",
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes three floats to each list. If the normal cannot be read, a +Z unit normal is written
    /// so both arrays stay the same length.
    /// </summary>
    private static void AppendVertex(List<float> positions, List<float> normals, CadPoint3D p, CadDirection n)
    {
        positions.Add((float)p.X);
        positions.Add((float)p.Y);
        positions.Add((float)p.Z);
        try
        {
            normals.Add((float)n.X);
            normals.Add((float)n.Y);
            normals.Add((float)n.Z);
        }
        catch
        {
            normals.Add(0);
            normals.Add(0);
            normals.Add(1);
        }
    }

    /// <summary>
    /// High and Maximum both map to Fine; they differ only in the numbers that ApplyFacetQuality
    /// sets. Unlisted presets get Normal.
    /// </summary>
    private static CadFacetType MapFacet(LodPreset lod) => lod switch
    {
        LodPreset.Preview => CadFacetType.Coarse,
        LodPreset.Standard => CadFacetType.Normal,
        LodPreset.High => CadFacetType.Fine,
        LodPreset.Maximum => CadFacetType.Fine,
        _ => CadFacetType.Normal,
    };

    /// <summary>
    /// The tolerance shrinks as quality rises, from 1.0 for Preview to 0.005 for Maximum. Unlisted
    /// presets get 0.05, which lies between Standard and High.
    /// </summary>
    private static double MapFacetTolerance(LodPreset lod) => lod switch
    {
        LodPreset.Preview => 1.0,
        LodPreset.Standard => 0.1,
        LodPreset.High => 0.02,
        LodPreset.Maximum => 0.005,
        _ => 0.05,
    };

    /// <summary>
    /// Per preset, one chord value feeds both the face-plane and edge-chord angles, and the face
    /// and edge tolerances are always equal.
    /// </summary>
    private static void ApplyFacetQuality(ExportToGltf2 exporter, LodPreset lod)
    {
        double faceChord, faceTol, edgeTol;
        switch (lod)
        {
            case LodPreset.Preview:
                faceChord = 15;
                faceTol = 0.5;
                edgeTol = 0.5;
                break;
            case LodPreset.Standard:
                faceChord = 5;
                faceTol = 0.08;
                edgeTol = 0.08;
                break;
            case LodPreset.High:
                faceChord = 2;
                faceTol = 0.02;
                edgeTol = 0.02;
                break;
            case LodPreset.Maximum:
                faceChord = 1;
                faceTol = 0.005;
                edgeTol = 0.005;
                break;
            default:
                faceChord = 4;
                faceTol = 0.05;
                edgeTol = 0.05;
                break;
        }

        // If a property setter throws, the setters after it are skipped and export goes on with
        // the values already set.
        try
        {
            exporter.FacePlaneAngle = faceChord;
            exporter.EdgeChordAngle = faceChord;
            exporter.FaceTolerance = faceTol;
            exporter.EdgeTolerance = edgeTol;
        }
        catch { }
    }

    /// <summary>
    /// Returns min X, Y, Z followed by max X, Y, Z. Fewer than three floats gives a ±1 cube, and a
    /// trailing partial vertex is ignored by the loop bound.
    /// </summary>
    private static double[] Bounds(float[] pos)
    {
        if (pos.Length < 3) return new[] { -1.0, -1.0, -1.0, 1.0, 1.0, 1.0 };
        double minX = pos[0], minY = pos[1], minZ = pos[2];
        double maxX = minX, maxY = minY, maxZ = minZ;
        for (int i = 0; i + 2 < pos.Length; i += 3)
        {
            minX = Math.Min(minX, pos[i]); maxX = Math.Max(maxX, pos[i]);
            minY = Math.Min(minY, pos[i + 1]); maxY = Math.Max(maxY, pos[i + 1]);
            minZ = Math.Min(minZ, pos[i + 2]); maxZ = Math.Max(maxZ, pos[i + 2]);
        }
        return new[] { minX, minY, minZ, maxX, maxY, maxZ };
    }

    /// <summary>
    /// Tries the object's Name, then an Operation's DisplayName, and finally the fallback. Read
    /// errors at each step fall through to the next.
    /// </summary>
    private static string SafeName(ModelObject obj, string fallback)
    {
        try
        {
            var n = obj.Name;
            if (!string.IsNullOrWhiteSpace(n)) return Sanitize(n);
        }
        catch { }
        try
        {
            if (obj is Operation op && !string.IsNullOrWhiteSpace(op.DisplayName))
                return Sanitize(op.DisplayName);
        }
        catch { }
        return fallback;
    }

    /// <summary>
    /// Replaces every character that is invalid in a file name with '_' and trims the ends. Because
    /// callers pass only non-blank names, the result is never empty.
    /// </summary>
    private static string Sanitize(string name)
    {
        foreach (char c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name.Trim();
    }

    private static DriveGeometry MakePlaceholderBox(float s)
    {
        // Minimal demo mesh when T-FLEX geometry API is unavailable
        var demo = new MidaNex.Core.Adapters.DemoCadAdapter("DemoAssembly");
        // The first prototype from the demo adapter's default scene is the source mesh.
        var ir = demo.ExtractScene(new MidaNex.Core.Models.ExportOptions(), null);
        var baseGeom = ir.Prototypes[0].Geometry;
        // Only positions are cloned and scaled, so with s = 1 they are unchanged. Normals and
        // triangle arrays are shared with the demo geometry, and callers give the result a fixed
        // ±1 box rather than computing its bounds.
        var pos = (float[])baseGeom.Positions.Clone();
        for (int i = 0; i < pos.Length; i++) pos[i] *= s;
        return new DriveGeometry
        {
            Positions = pos,
            Normals = baseGeom.Normals,
            Triangles = baseGeom.Triangles,
            AppearanceName = "Default",
        };
    }
}
