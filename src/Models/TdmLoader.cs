/*
 * Parses embedded text models in the "TDM 1" format into a Unity mesh plus a list of material
 * names, caching each file after its first successful load. After the header, each block is a
 * material line, a vertex count, that many vertex lines, a face count and that many triangle
 * lines. Each block becomes one submesh, in file order. Malformed input throws out of Load and
 * nothing is cached, while a missing resource returns null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;

namespace TheDrill.Models
{
    /// <summary>
    /// Loads embedded "TDM 1" models: per material, a block of vertices (position,
    /// normal, UV) followed by its triangles, each block becoming one submesh.
    /// </summary>
    internal static class TdmLoader
    {
        /// <summary>
        /// Keyed by file name; only successfully built models are stored.
        /// </summary>
        private static readonly Dictionary<string, TdmModel> Cache = new Dictionary<string, TdmModel>();

        public static TdmModel Load(string file)
        {
            if (Cache.TryGetValue(file, out TdmModel cached))
            {
                return cached;
            }
            string text = EmbeddedAssets.ReadText("Models", file);
            if (text == null)
            {
                return null;
            }
            // Blank lines are dropped, so extra newlines between sections are ignored.
            string[] lines = text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0 || !lines[0].StartsWith("TDM 1"))
            {
                throw new FormatException(file + " is not a TDM v1 file");
            }
            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int[]> submeshTriangles = new List<int[]>();
            List<string> materials = new List<string>();

            CultureInfo inv = CultureInfo.InvariantCulture;
            int i = 1;
            while (i < lines.Length)
            {
                string matLine = lines[i++].Trim();
                if (!matLine.StartsWith("M "))
                {
                    throw new FormatException($"{file}: expected material line, got '{matLine}'");
                }
                materials.Add(matLine.Substring(2).Trim());
                // The count lines skip their first two characters, so a line like "X 120" gives
                // 120.
                int vertexCount = int.Parse(lines[i++].Trim().Substring(2), inv);
                // Triangle indices in a block count from that block's first vertex; with 120
                // vertices already read, local index 0 becomes 120.
                int baseVertex = vertices.Count;
                for (int v = 0; v < vertexCount; v++)
                {
                    // Eight space-separated numbers per vertex: position xyz, normal xyz, then UV.
                    string[] t = lines[i++].Split(' ');
                    vertices.Add(new Vector3(float.Parse(t[0], inv), float.Parse(t[1], inv), float.Parse(t[2], inv)));
                    normals.Add(new Vector3(float.Parse(t[3], inv), float.Parse(t[4], inv), float.Parse(t[5], inv)));
                    uvs.Add(new Vector2(float.Parse(t[6], inv), float.Parse(t[7], inv)));
                }
                int faceCount = int.Parse(lines[i++].Trim().Substring(2), inv);
                int[] triangles = new int[faceCount * 3];
                for (int f = 0; f < faceCount; f++)
                {
                    string[] t = lines[i++].Split(' ');
                    triangles[f * 3] = baseVertex + int.Parse(t[0], inv);
                    triangles[f * 3 + 1] = baseVertex + int.Parse(t[1], inv);
                    triangles[f * 3 + 2] = baseVertex + int.Parse(t[2], inv);
                }
                submeshTriangles.Add(triangles);
            }

            Mesh mesh = new Mesh
            {
                name = "TheDrill_" + file
            };
            // Above 65000 vertices the mesh switches to 32-bit indices, since the 16-bit default
            // cannot address more than 65535.
            if (vertices.Count > 65000)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = submeshTriangles.Count;
            for (int s = 0; s < submeshTriangles.Count; s++)
            {
                // Bounds are skipped per submesh and recalculated once after all of them are set.
                mesh.SetTriangles(submeshTriangles[s], s, calculateBounds: false);
            }
            mesh.RecalculateBounds();
            // Tangents are derived from the normals and UVs just set.
            mesh.RecalculateTangents();
            // Left readable, so the mesh data stays available on the CPU after upload.
            mesh.UploadMeshData(markNoLongerReadable: false);
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;

            TdmModel model = new TdmModel
            { Mesh = mesh,
                MaterialNames = materials.ToArray() };
            Cache[file] = model;
            return model;
        }
        /// <summary>
        /// MaterialNames[i] names the material for submesh i of Mesh.
        /// </summary>
        public sealed class TdmModel
        {
            public Mesh Mesh;
            public string[] MaterialNames;
        }
    }
}
