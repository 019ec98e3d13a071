/*
 * Converts a MeshFilter's shared mesh into flat float and int arrays that can be stored in a
 * dictionary, and rebuilds a Mesh from them. The MeshFilter constructor deduplicates positions,
 * normals and colors into lists that per-vertex key arrays index into. ExportData writes the
 * arrays under short keys. For each key array it stores the form GetBestIntListData returns, plus
 * a flag saying which form that is. The dictionary constructor reads short or long keys back and
 * uses the flags to unpack the key arrays. Deserialize expands the keys into per-vertex data on a
 * Mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using ExternalTools.Tools;

namespace ExternalTools.Common.Tools
{
    using UtilsArray = ExternalTools.Tools.UtilsArray;
    [Serializable]
    public class SerializableMeshFilter : SerializableComponent
    {
        [SerializeField]
        public int[] verticesKeys;
        [SerializeField]
        public float[] vertices;
        [SerializeField]
        public int[] triangles;
        [SerializeField]
        public float[] uv;
        [SerializeField]
        public float[] uv2;
        [SerializeField]
        public int[] normalsKeys;
        [SerializeField]
        public float[] normals;
        [SerializeField]
        public float[] colors;
        [SerializeField]
        public float[] colorPalette;
        [SerializeField]
        public int[] colorKeys;
        [SerializeField]
        public string name;

        /// <summary>
        /// Shared by every instance; zero or a negative value turns the cap off. Otherwise
        /// Deserialize stops after setting only the name when the vertex count exceeds it, counting
        /// expanded keys when keys exist.
        /// </summary>
        public static int vertexLimit = 0;

        public SerializableMeshFilter(MeshFilter meshFilter)
        {
            var mesh = meshFilter.sharedMesh;
            name = mesh.name;

            // Each position is looked up in vL with a linear IndexOf, so this pass is quadratic in
            // vertex count. Example: positions A, B, A give vL = [A, B] and verticesKeys = [0, 1,
            // 0].
            List<Vector3> vL = new List<Vector3>();
            List<int> vKL = new List<int>();

            var vArray = mesh.vertices;
            var vC = vArray.Length;
            for (int i = 0; i < vC; ++i)
            {
                int idx = vL.IndexOf(vArray[i]);
                if (idx == -1)
                {
                    vL.Add(vArray[i]);
                    idx = vL.Count - 1;
                }

                vKL.Add(idx);
            }

            // Flattened as x, y, z per unique position, so vertices.Length is three times the
            // unique count.
            vertices = new float[vL.Count * 3];
            for (int i = 0; i < vL.Count; ++i)
            {
                vertices[i * 3] = vL[i].x;
                vertices[i * 3 + 1] = vL[i].y;
                vertices[i * 3 + 2] = vL[i].z;
            }
            verticesKeys = vKL.ToArray();

            // Triangle indices refer to the original per-vertex order, which verticesKeys rebuilds
            // on load, so they are kept unchanged.
            triangles = (int[])mesh.triangles.Clone();

            // UVs are flattened as x, y pairs without deduplication.
            uv = new float[mesh.uv.Length * 2];
            var uvA = mesh.uv;
            vC = uvA.Length;
            for (int i = 0; i < vC; ++i)
            {
                uv[i * 2] = uvA[i].x;
                uv[i * 2 + 1] = uvA[i].y;
            }

            uv2 = new float[mesh.uv2.Length * 2];
            var uv2A = mesh.uv2;
            vC = uv2A.Length;
            for (int i = 0; i < vC; ++i)
            {
                uv2[i * 2] = uv2A[i].x;
                uv2[i * 2 + 1] = uv2A[i].y;
            }

            // Normals get the same dedup-and-key treatment as positions, with one normalsKeys
            // entry per mesh normal.
            List<Vector3> nL = new List<Vector3>();
            List<int> nKL = new List<int>();


            var nArray = mesh.normals;
            var nC = nArray.Length;
            for (int i = 0; i < nC; ++i)
            {
                int idx = nL.IndexOf(nArray[i]);
                if (idx == -1)
                {
                    nL.Add(nArray[i]);
                    idx = nL.Count - 1;
                }

                nKL.Add(idx);
            }

            normals = new float[nL.Count * 3];
            for (int i = 0; i < nL.Count; ++i)
            {
                normals[i * 3] = nL[i].x;
                normals[i * 3 + 1] = nL[i].y;
                normals[i * 3 + 2] = nL[i].z;
            }
            normalsKeys = nKL.ToArray();

            if (mesh.colors == null || mesh.colors.Length != 0)
            {
                var cArray = mesh.colors;
                List<Color> cL = new List<Color>();
                List<int> cKL = new List<int>();

                // Walks mesh.vertexCount entries, so one color key is produced per vertex.
                var cC = mesh.vertexCount;
                for (int i = 0; i < cC; ++i)
                {
                    var c = cArray[i];
                    int idx = cL.IndexOf(c);
                    if (idx == -1)
                    {
                        cL.Add(c);
                        idx = cL.Count - 1;
                    }

                    cKL.Add(idx);
                }

                // With two or more distinct colors, the palette (r, g, b, a per entry) and the
                // keys are stored and colors is left null. Deserialize uses a non-null colors to
                // choose the single-color or per-vertex branch.
                if (cL.Count > 1)
                {
                    colors = null;

                    colorPalette = new float[cL.Count * 4];
                    for (int i = 0; i < cL.Count; ++i)
                    {
                        colorPalette[i * 4] = cL[i].r;
                        colorPalette[i * 4 + 1] = cL[i].g;
                        colorPalette[i * 4 + 2] = cL[i].b;
                        colorPalette[i * 4 + 3] = cL[i].a;
                    }
                    colorKeys = cKL.ToArray();
                }
                else
                {
                    // With one distinct color, only that RGBA value is kept, and Deserialize
                    // repeats it for every vertex. Example: an all-red mesh gives colors = [1, 0,
                    // 0, 1].
                    Color color = mesh.colors[0];
                    colors = new float[4];
                    colors[0] = color.r;
                    colors[1] = color.g;
                    colors[2] = color.b;
                    colors[3] = color.a;
                }
            }
        }

        /// <summary>
        /// Reads a dictionary in the ExportData layout; for each array the short key (v, vK, t, n,
        /// nK, c) wins over the long name when both exist. The name comes from meshname, falling
        /// back to name and then to an empty string.
        /// </summary>
        public SerializableMeshFilter(Dictionary<string, object> dic)
        {
            name = DicTools.GetValueString(dic, "meshname", null);
            if (string.IsNullOrEmpty(name))
            {
                name = DicTools.GetValueString(dic, "name", "");
            }

            if (dic.ContainsKey("vK"))
            {
                verticesKeys = DicTools.GetValueListAsIntArray(DicTools.GetValue(dic, "vK") as List<object>);
            }
            else if (dic.ContainsKey("verticesKeys"))
            {
                verticesKeys = DicTools.GetValueListAsIntArray(DicTools.GetValue(dic, "verticesKeys") as List<object>);
            }

            if (dic.ContainsKey("v"))
            {
                vertices = DicTools.GetValueListAsFloatArray(DicTools.GetValue(dic, "v") as List<object>);
            }
            else if (dic.ContainsKey("vertices"))
            {
                vertices = DicTools.GetValueListAsFloatArray(DicTools.GetValue(dic, "vertices") as List<object>);
            }

            if (dic.ContainsKey("t"))
            {
                triangles = DicTools.GetValueListAsIntArray(DicTools.GetValue(dic, "t") as List<object>);
            }
            else if (dic.ContainsKey("triangles"))
            {
                triangles = DicTools.GetValueListAsIntArray(DicTools.GetValue(dic, "triangles") as List<object>);
            }

            uv = DicTools.GetValueListAsFloatArray(DicTools.GetValue(dic, "uv") as List<object>);
            uv2 = DicTools.GetValueListAsFloatArray(DicTools.GetValue(dic, "uv2") as List<object>);

            if (dic.ContainsKey("n"))
            {
                normals = DicTools.GetValueListAsFloatArray(DicTools.GetValue(dic, "n") as List<object>);
            }
            else if (dic.ContainsKey("normals"))
            {
                normals = DicTools.GetValueListAsFloatArray(DicTools.GetValue(dic, "normals") as List<object>);
            }

            if (dic.ContainsKey("nK"))
            {
                normalsKeys = DicTools.GetValueListAsIntArray(DicTools.GetValue(dic, "nK") as List<object>);
            }
            else if (dic.ContainsKey("normalsKeys"))
            {
                normalsKeys = DicTools.GetValueListAsIntArray(DicTools.GetValue(dic, "normalsKeys") as List<object>);
            }
            // nKSeq = 1 marks keys stored in the form GetBestIntListData flagged as sequential, so
            // they go through UtilsArray.Desequentialize before use.
            if (DicTools.GetValueInt32(dic, "nKSeq", 0) == 1)
            {
                normalsKeys = UtilsArray.Desequentialize(normalsKeys);
            }

            if (dic.ContainsKey("c"))
            {
                colors = DicTools.GetValueListAsFloatArray(DicTools.GetValue(dic, "c") as List<object>);
            }
            else if (dic.ContainsKey("colors"))
            {
                colors = DicTools.GetValueListAsFloatArray(DicTools.GetValue(dic, "colors") as List<object>);
            }

            colorPalette = DicTools.GetValueListAsFloatArray(DicTools.GetValue(dic, "cp") as List<object>);
            colorKeys = DicTools.GetValueListAsIntArray(DicTools.GetValue(dic, "cK") as List<object>);
            if (DicTools.GetValueInt32(dic, "cKSeq", 0) == 1)
            {
                colorKeys = UtilsArray.Desequentialize(colorKeys);
            }


            // Missing optional arrays become empty so that Deserialize can loop over them. colors
            // stays null when a palette exists, because a non-null colors takes precedence in
            // Deserialize. Vertices, vertex keys and triangles get no such default.
            if (uv == null)
            {
                uv = new float[0];
            }
            if (uv2 == null)
            {
                uv2 = new float[0];
            }
            if (normals == null)
            {
                normals = new float[0];
            }
            if (colors == null && colorPalette == null)
            {
                colors = new float[0];
            }
        }

        /// <summary>
        /// Rebuilds m in place in this order: positions (expanded through verticesKeys when
        /// present), triangles, both UV channels, normals, then colors. Any early return leaves
        /// every later step unapplied to m.
        /// </summary>
        public void Deserialize(ref Mesh m)
        {
            m.name = name;

            var vL = new List<Vector3>(vertices.Length / 3);
            for (int i = 0; i < vertices.Length / 3; ++i)
            {
                vL.Add(new Vector3(vertices[i * 3], vertices[i * 3 + 1], vertices[i * 3 + 2]));
            }
            if (verticesKeys == null)
            {
                if (vertexLimit > 0 && vL.Count > vertexLimit) return;
                m.SetVertices(vL);
            }
            else
            {
                // With keys, the limit is checked against the key count, since each key becomes
                // one mesh vertex.
                if (vertexLimit > 0 && verticesKeys.Length > vertexLimit) return;
                // Out-of-range vertex keys stop the method before triangles, UVs, normals or
                // colors are set.
                if (!KeysInRange(verticesKeys, vL.Count)) return;
                var vL2 = new List<Vector3>(verticesKeys.Length);
                foreach (var vk in verticesKeys)
                {
                    vL2.Add(vL[vk]);
                }

                m.SetVertices(vL2);
            }

            // Assigned after the vertices because Unity checks triangle indices against the mesh's
            // current vertex count.
            m.triangles = triangles;

            var uvL = new List<Vector2>(uv.Length / 2);
            for (int i = 0; i < uv.Length / 2; ++i)
            {
                uvL.Add(new Vector2(uv[i * 2], uv[i * 2 + 1]));
            }
            m.SetUVs(0, uvL);

            var uv2L = new List<Vector2>(uv2.Length / 2);
            for (int i = 0; i < uv2.Length / 2; ++i)
            {
                uv2L.Add(new Vector2(uv2[i * 2], uv2[i * 2 + 1]));
            }
            m.SetUVs(1, uv2L);

            var nL = new List<Vector3>(normals.Length / 3);
            for (int i = 0; i < normals.Length / 3; ++i)
            {
                nL.Add(new Vector3(normals[i * 3], normals[i * 3 + 1], normals[i * 3 + 2]));
            }
            if (normalsKeys == null)
            {
                m.SetNormals(nL);
            }
            else if (KeysInRange(normalsKeys, nL.Count))
            {
                // Reached only when every normal key is in range; out-of-range keys skip the
                // normals but the colors step still runs.
                var nL2 = new List<Vector3>(normalsKeys.Length);
                foreach (var nk in normalsKeys)
                {
                    nL2.Add(nL[nk]);
                }

                m.SetNormals(nL2);
            }

            if (colors != null)
            {
                List<Color> cL = null;
                var cC = m.vertexCount;
                // A single stored RGBA value (4 floats) on a mesh with more than one vertex is
                // repeated for each vertex. Example: colors [0, 0, 1, 1] on 3 vertices gives 3
                // blue entries. Otherwise colors is read as one RGBA quad per vertex.
                if (cC > 1 && colors.Length == 4)
                {
                    cL = new List<Color>(cC);
                    var c = new Color(colors[0], colors[1], colors[2], colors[3]);
                    for (int i = 0; i < cC; ++i)
                    {
                        cL.Add(c);
                    }
                }
                else
                {
                    cC = colors.Length / 4;
                    cL = new List<Color>(cC);
                    for (int i = 0; i < cC; ++i)
                    {
                        cL.Add(new Color(colors[i * 4], colors[i * 4 + 1], colors[i * 4 + 2], colors[i * 4 + 3]));
                    }
                }

                m.SetColors(cL);
            }
            else if (colorPalette != null && colorKeys != null)
            {
                var cL = new List<Color>();
                var cL2 = new List<Color>();

                // The i + 3 bound drops any trailing group shorter than four floats.
                for (int i = 0; i + 3 < colorPalette.Length; i += 4)
                {
                    cL.Add(new Color(colorPalette[i], colorPalette[i + 1], colorPalette[i + 2], colorPalette[i + 3]));
                }

                // Out-of-range color keys skip the colors; since colors are the last step, nothing
                // else is affected.
                if (!KeysInRange(colorKeys, cL.Count)) return;

                for (int i = 0; i < colorKeys.Length; ++i)
                {
                    cL2.Add(cL[colorKeys[i]]);
                }
                m.SetColors(cL2);
            }
        }

        /// <summary>
        /// True when every key is a valid index into a list of count items; an empty key array
        /// passes.
        /// </summary>
        private static bool KeysInRange(int[] keys, int count)
        {
            foreach (var k in keys)
            {
                if (k < 0 || k >= count) return false;
            }
            return true;
        }

        public override Type GetSerializedType()
        {
            return typeof(MeshFilter);
        }

        /// <summary>
        /// Builds the stored form in this order: the type name, then name unless it is empty or
        /// "(Clone)", then v, vK and t. Each optional list is added only when it is non-null and
        /// non-empty. Normal and color keys are added, with their Seq flags, only when non-empty.
        /// </summary>
        protected override object ExportData()
        {
            var result = new Dictionary<string, object>();

            result["type"] = GetSerializedType().ToString();

            if (!string.IsNullOrEmpty(name) && name != "(Clone)")
            {
                result["name"] = name;
            }

            result["v"] = ExportListData(vertices);
            result["vK"] = ExportListData(verticesKeys);
            result["t"] = ExportListData(triangles);

            // Pairs each optional array with its short output key, matching the keys the
            // dictionary constructor reads.
            var optionalLists = new[] { (uv, "uv"), (uv2, "uv2"), (normals, "n"), (colors, "c"), (colorPalette, "cp") };
            foreach (var l in optionalLists)
            {
                if (l.Item1 != null)
                {
                    var expL = ExportListData(l.Item1);
                    if (expL.Count > 0)
                    {
                        result[l.Item2] = expL;
                    }
                }
            }

            if (normalsKeys != null && normalsKeys.Length > 0)
            {
                bool seq;
                result["nK"] = GetBestIntListData(normalsKeys, out seq);
                result["nKSeq"] = seq ? 1 : 0;
            }

            if (colorKeys != null && colorKeys.Length > 0)
            {
                bool seq;
                result["cK"] = GetBestIntListData(colorKeys, out seq);
                result["cKSeq"] = seq ? 1 : 0;
            }

            return result;
        }

        /// <summary>
        /// Boxes each element into a List&lt;object&gt; so the result dictionary holds plain
        /// values.
        /// </summary>
        private List<object> ExportListData<T>(T[] listVal) where T : IComparable
        {
            var eL = new List<object>(listVal.Length);
            foreach (var a in listVal)
            {
                eL.Add(a);
            }

            return eL;
        }

        /// <summary>
        /// Exports both the raw keys and their UtilsArray.Sequentialize form. Returns the raw list
        /// when its JsonUtility text is longer than the sequentialized one's, and the
        /// sequentialized list otherwise, ties included. isSequential reports which list was
        /// returned, and ExportData stores it as the Seq flag the reader checks.
        /// </summary>
        private List<object> GetBestIntListData(int[] array, out bool isSequential)
        {
            var classList = ExportListData(array);
            var seqList = ExportListData(UtilsArray.Sequentialize(array));

            if (JsonUtility.ToJson(classList).Length > JsonUtility.ToJson(seqList).Length)
            {
                isSequential = false;
                return classList;
            }

            isSequential = true;
            return seqList;
        }
    }
}
