// Stand-in for UnityEngine.Mesh (vertex data for the GPU). Holds vertices, uvs, colours and
// triangles (getters hand out copies, as Unity does) and computes bounds; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5
    }

    public sealed class Mesh : Object
    {
        private Vector3[] vertexArray = new Vector3[0];
        private Vector3[] normalArray = new Vector3[0];
        private Vector4[] tangentArray = new Vector4[0];
        private Vector2[] uvArray = new Vector2[0];
        private Vector2[] uv2Array = new Vector2[0];
        private Color[] colorArray = new Color[0];
        private List<int[]> subMeshes = new List<int[]> { new int[0] };
        private Bounds meshBounds;

        public Mesh()
        {
        }

        public bool isReadable { get { return true; } }

        public int vertexCount { get { return vertexArray.Length; } }

        public Vector3[] vertices
        {
            get { return (Vector3[])vertexArray.Clone(); }
            set
            {
                Vector3[] v = value ?? new Vector3[0];
                foreach (int[] tris in subMeshes)
                {
                    foreach (int index in tris)
                    {
                        if (index >= v.Length)
                        {
                            Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                            return;
                        }
                    }
                }
                vertexArray = (Vector3[])v.Clone();
                RecalculateBounds();
            }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])normalArray.Clone(); }
            set { SetChannel(ref normalArray, value, "normals"); }
        }

        public Vector4[] tangents
        {
            get { return (Vector4[])tangentArray.Clone(); }
            set { SetChannel(ref tangentArray, value, "tangents"); }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])uvArray.Clone(); }
            set { SetChannel(ref uvArray, value, "uv"); }
        }

        public Vector2[] uv2
        {
            get { return (Vector2[])uv2Array.Clone(); }
            set { SetChannel(ref uv2Array, value, "uv2"); }
        }

        public Color[] colors
        {
            get { return (Color[])colorArray.Clone(); }
            set { SetChannel(ref colorArray, value, "colors"); }
        }

        public Color32[] colors32
        {
            get
            {
                Color32[] result = new Color32[colorArray.Length];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = colorArray[i];
                }
                return result;
            }
            set
            {
                Color[] converted = null;
                if (value != null)
                {
                    converted = new Color[value.Length];
                    for (int i = 0; i < value.Length; i++)
                    {
                        converted[i] = value[i];
                    }
                }
                SetChannel(ref colorArray, converted, "colors32");
            }
        }

        private void SetChannel<T>(ref T[] channel, T[] value, string name)
        {
            if (value == null || value.Length == 0)
            {
                channel = new T[0];
                return;
            }
            if (value.Length != vertexArray.Length)
            {
                Debug.LogError("Mesh." + name + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return;
            }
            channel = (T[])value.Clone();
        }

        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] tris in subMeshes)
                {
                    all.AddRange(tris);
                }
                return all.ToArray();
            }
            set
            {
                if (!CheckIndices(value))
                {
                    return;
                }
                subMeshes = new List<int[]> { (int[])(value ?? new int[0]).Clone() };
            }
        }

        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set
            {
                while (subMeshes.Count < value)
                {
                    subMeshes.Add(new int[0]);
                }
                while (subMeshes.Count > Math.Max(1, value))
                {
                    subMeshes.RemoveAt(subMeshes.Count - 1);
                }
            }
        }

        private bool CheckIndices(int[] indices)
        {
            if (indices == null)
            {
                return true;
            }
            foreach (int index in indices)
            {
                if (index < 0 || index >= vertexArray.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return false;
                }
            }
            return true;
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh < 0 || submesh >= subMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            if (CheckIndices(triangles))
            {
                subMeshes[submesh] = (int[])(triangles ?? new int[0]).Clone();
            }
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            SetTriangles(triangles == null ? null : triangles.ToArray(), submesh);
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            SetTriangles(indices, submesh);
        }

        public int[] GetTriangles(int submesh)
        {
            return (int[])subMeshes[submesh].Clone();
        }

        public int[] GetIndices(int submesh)
        {
            return GetTriangles(submesh);
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            vertices = inVertices.ToArray();
        }

        public void GetVertices(List<Vector3> result)
        {
            result.Clear();
            result.AddRange(vertexArray);
        }

        public void SetNormals(List<Vector3> inNormals)
        {
            normals = inNormals.ToArray();
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0)
            {
                uv = uvs.ToArray();
            }
            else if (channel == 1)
            {
                uv2 = uvs.ToArray();
            }
        }

        public void GetUVs(int channel, List<Vector2> result)
        {
            result.Clear();
            result.AddRange(channel == 0 ? uvArray : channel == 1 ? uv2Array : new Vector2[0]);
        }

        public void SetColors(List<Color> inColors)
        {
            colors = inColors.ToArray();
        }

        public void SetColors(List<Color32> inColors)
        {
            colors32 = inColors.ToArray();
        }

        public Bounds bounds
        {
            get { return meshBounds; }
            set { meshBounds = value; }
        }

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0)
            {
                meshBounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = vertexArray[0];
            Vector3 max = vertexArray[0];
            foreach (Vector3 v in vertexArray)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            Bounds b = new Bounds();
            b.SetMinMax(min, max);
            meshBounds = b;
        }

        public void RecalculateNormals()
        {
            Vector3[] result = new Vector3[vertexArray.Length];
            foreach (int[] tris in subMeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 n = Vector3.Cross(vertexArray[tris[i + 1]] - vertexArray[tris[i]], vertexArray[tris[i + 2]] - vertexArray[tris[i]]);
                    result[tris[i]] += n;
                    result[tris[i + 1]] += n;
                    result[tris[i + 2]] += n;
                }
            }
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = result[i].normalized;
            }
            normalArray = result;
        }

        public void MarkDynamic()
        {
        }

        public void UploadMeshData(bool markNoLongerReadable)
        {
        }

        public void Optimize()
        {
        }

        public void Clear()
        {
            Clear(true);
        }

        public void Clear(bool keepVertexLayout)
        {
            vertexArray = new Vector3[0];
            normalArray = new Vector3[0];
            tangentArray = new Vector4[0];
            uvArray = new Vector2[0];
            uv2Array = new Vector2[0];
            colorArray = new Color[0];
            for (int i = 0; i < subMeshes.Count; i++)
            {
                subMeshes[i] = new int[0];
            }
            meshBounds = new Bounds(Vector3.zero, Vector3.zero);
        }
    }
}
