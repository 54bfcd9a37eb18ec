// Stand-in for the Unity engine's Mesh (with CombineInstance and the mesh buffer types) so the plug-in runs outside the game.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the vertex channels on the CPU and one flat index buffer cut into sub-meshes, as the
    /// engine does. Every change replaces arrays rather than editing them, so a MemberwiseClone copy
    /// (Instantiate) never shares later edits with its source.
    /// </summary>
    public sealed class Mesh : Object
    {
        private Vector3[] positions = new Vector3[0];
        private Vector3[] normalChannel = new Vector3[0];
        private Vector2[] uvChannel = new Vector2[0];
        private Color32[] colorChannel = new Color32[0];
        private int[] indexBuffer = new int[0];
        private SubMeshDescriptor[] parts = { new SubMeshDescriptor(0, 0) };
        private Bounds box;
        private bool readable = true;

        public Mesh()
        {
        }

        public IndexFormat indexFormat { get; set; }

        public bool isReadable => readable;

        public int vertexCount => positions.Length;

        public Bounds bounds
        {
            get => box;
            set => box = value;
        }

        /// <summary>Stand-in helper: what a non-readable mesh still keeps for the engine's own use.</summary>
        internal Vector3[] RawVertices => positions;

        public Vector3[] vertices
        {
            get => Read(positions, "vertices");
            set
            {
                var next = Copy(value);
                if (next.Length != positions.Length)
                {
                    // The other channels follow the vertex count, as one vertex buffer does.
                    normalChannel = Fit(normalChannel, next.Length);
                    uvChannel = Fit(uvChannel, next.Length);
                    colorChannel = Fit(colorChannel, next.Length);
                }
                positions = next;
            }
        }

        public Vector3[] normals
        {
            get => Read(normalChannel, "normals");
            set => normalChannel = Channel(value, normalChannel, "normals");
        }

        public Vector2[] uv
        {
            get => Read(uvChannel, "uv");
            set => uvChannel = Channel(value, uvChannel, "uv");
        }

        public Color32[] colors32
        {
            get => Read(colorChannel, "colors32");
            set => colorChannel = Channel(value, colorChannel, "colors32");
        }

        /// <summary>All triangles of every triangle sub-mesh, in sub-mesh order.</summary>
        public int[] triangles
        {
            get
            {
                if (!CanRead("triangles")) return new int[0];
                var all = new List<int>();
                for (int s = 0; s < parts.Length; s++)
                    if (parts[s].topology == MeshTopology.Triangles) all.AddRange(Indices(s));
                return all.ToArray();
            }
            set
            {
                parts = new[] { new SubMeshDescriptor(0, 0) };
                SetTriangles(value, 0);
            }
        }

        public int subMeshCount
        {
            get => parts.Length;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount cannot be negative");
                var lists = new List<int[]>();
                var kinds = new List<MeshTopology>();
                for (int s = 0; s < value; s++)
                {
                    lists.Add(s < parts.Length ? Indices(s) : new int[0]);
                    kinds.Add(s < parts.Length ? parts[s].topology : MeshTopology.Triangles);
                }
                Layout(lists, kinds);
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetTriangles(triangles.ToArray(), submesh, calculateBounds, baseVertex);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= parts.Length)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            if (triangles.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return;
            }
            var next = new int[triangles.Length];
            for (int i = 0; i < next.Length; i++)
            {
                // baseVertex is added into the stored indices, so the sub-mesh descriptor keeps
                // baseVertex 0. Unity records the offset in the descriptor's baseVertex instead.
                next[i] = triangles[i] + baseVertex;
                if (next[i] < 0 || next[i] >= positions.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return;
                }
            }
            var lists = new List<int[]>();
            var kinds = new List<MeshTopology>();
            for (int s = 0; s < parts.Length; s++)
            {
                lists.Add(s == submesh ? next : Indices(s));
                kinds.Add(s == submesh ? MeshTopology.Triangles : parts[s].topology);
            }
            Layout(lists, kinds);
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= parts.Length) throw new IndexOutOfRangeException("Submesh index is out of bounds.");
            if (!CanRead("triangles") || parts[submesh].topology != MeshTopology.Triangles) return new int[0];
            return Indices(submesh);
        }

        public MeshTopology GetTopology(int submesh)
        {
            if (submesh < 0 || submesh >= parts.Length) throw new IndexOutOfRangeException("Submesh index is out of bounds.");
            return parts[submesh].topology;
        }

        public SubMeshDescriptor GetSubMesh(int index)
        {
            if (index < 0 || index >= parts.Length) throw new IndexOutOfRangeException("Submesh index is out of bounds.");
            return parts[index];
        }

        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (index < 0 || index >= parts.Length) throw new IndexOutOfRangeException("Submesh index is out of bounds.");
            if (desc.indexStart < 0 || desc.indexCount < 0 || desc.indexStart + desc.indexCount > indexBuffer.Length)
                throw new ArgumentException("SubMesh indices are out of bounds of the index buffer.");
            var next = (SubMeshDescriptor[])parts.Clone();
            // Measure always recomputes firstVertex, vertexCount and bounds from the indices, even
            // when DontRecalculateBounds is passed. In Unity that flag keeps the values supplied
            // in the descriptor; here it only skips the whole-mesh bounds below.
            next[index] = Measure(desc);
            parts = next;
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }

        /// <summary>Box around every vertex (zero box when there are none).</summary>
        public void RecalculateBounds()
        {
            box = Around(positions, 0, positions.Length);
        }

        /// <summary>Area-weighted face normals summed per vertex, as the engine does (no welding).</summary>
        public void RecalculateNormals()
        {
            var sum = new Vector3[positions.Length];
            for (int s = 0; s < parts.Length; s++)
            {
                if (parts[s].topology != MeshTopology.Triangles) continue;
                var t = Indices(s);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var face = Vector3.Cross(positions[t[i + 1]] - positions[t[i]], positions[t[i + 2]] - positions[t[i]]);
                    sum[t[i]] += face;
                    sum[t[i + 1]] += face;
                    sum[t[i + 2]] += face;
                }
            }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            normalChannel = sum;
        }

        public void Clear(bool keepVertexLayout = true)
        {
            positions = new Vector3[0];
            normalChannel = new Vector3[0];
            uvChannel = new Vector2[0];
            colorChannel = new Color32[0];
            // The sub-mesh count stays; each sub-mesh becomes empty.
            var empty = new SubMeshDescriptor[parts.Length];
            for (int s = 0; s < empty.Length; s++) empty[s] = new SubMeshDescriptor(0, 0, parts[s].topology);
            parts = empty;
            indexBuffer = new int[0];
            box = default;
        }

        /// <summary>
        /// Joins the chosen sub-mesh of each instance (transformed by its matrix) into this mesh:
        /// one sub-mesh when merging, else one per instance. Channels missing from some inputs are
        /// filled with defaults when any input has them.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true, bool hasLightmapData = false)
        {
            // hasLightmapData is ignored. Unity uses it to offset and scale each instance's
            // lightmap UVs, but this stub has no second UV channel and its CombineInstance has no
            // lightmap scale-offset.
            var pos = new List<Vector3>();
            var nor = new List<Vector3>();
            var tex = new List<Vector2>();
            var col = new List<Color32>();
            bool anyNormals = false, anyUv = false, anyColors = false;
            foreach (var c in combine)
            {
                if (c.mesh == null) continue;
                anyNormals |= c.mesh.normalChannel.Length > 0;
                anyUv |= c.mesh.uvChannel.Length > 0;
                anyColors |= c.mesh.colorChannel.Length > 0;
            }
            var lists = new List<int[]>();
            var merged = new List<int>();
            foreach (var c in combine)
            {
                if (c.mesh == null) continue;
                var m = c.mesh;
                var matrix = c.transform;
                var normalMatrix = matrix.inverse.transpose;
                int offset = pos.Count;
                for (int i = 0; i < m.positions.Length; i++)
                {
                    pos.Add(useMatrices ? matrix.MultiplyPoint3x4(m.positions[i]) : m.positions[i]);
                    var n = i < m.normalChannel.Length ? m.normalChannel[i] : Vector3.zero;
                    if (anyNormals) nor.Add(useMatrices ? normalMatrix.MultiplyVector(n).normalized : n);
                    if (anyUv) tex.Add(i < m.uvChannel.Length ? m.uvChannel[i] : Vector2.zero);
                    if (anyColors) col.Add(i < m.colorChannel.Length ? m.colorChannel[i] : new Color32(255, 255, 255, 255));
                }
                var source = c.subMeshIndex >= 0 && c.subMeshIndex < m.parts.Length ? m.Indices(c.subMeshIndex) : new int[0];
                var shifted = Array.ConvertAll(source, i => i + offset);
                if (mergeSubMeshes) merged.AddRange(shifted);
                else lists.Add(shifted);
            }
            if (mergeSubMeshes) lists.Add(merged.ToArray());
            positions = pos.ToArray();
            normalChannel = nor.ToArray();
            uvChannel = tex.ToArray();
            colorChannel = col.ToArray();
            var kinds = new List<MeshTopology>();
            foreach (var l in lists) kinds.Add(MeshTopology.Triangles);
            Layout(lists, kinds);
            RecalculateBounds();
        }

        /// <summary>With markNoLongerReadable the CPU copy can no longer be read from scripts.</summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            // This only marks the mesh unreadable; the CPU arrays stay in memory and RawVertices
            // still returns them. Unity frees its system-memory copy of the data.
            if (markNoLongerReadable) readable = false;
        }

        // GPU vertex and index buffers. Nothing here has a GPU, so the layout calls are refused;
        // callers only get this far when SystemInfo.supportsAsyncGPUReadback is true.
        public int vertexBufferCount => positions.Length > 0 ? 1 : 0;

        /// <summary>
        /// This is always empty, even for a mesh with vertices. Unity lists the position, normal
        /// and other attributes the mesh holds.
        /// </summary>
        public VertexAttributeDescriptor[] GetVertexAttributes() => new VertexAttributeDescriptor[0];

        /// <summary>
        /// This is always 0, whereas Unity returns the stream's stride in bytes.
        /// </summary>
        public int GetVertexBufferStride(int stream) => 0;

        /// <summary>
        /// Every index gives a new empty handle with no data. Unity returns a buffer holding the
        /// mesh's vertex data.
        /// </summary>
        public GraphicsBuffer GetVertexBuffer(int index) => new GraphicsBuffer();

        public GraphicsBuffer GetIndexBuffer() => new GraphicsBuffer();

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes) =>
            throw new NotSupportedException("Vertex buffer layouts need a GPU, which this stand-in does not have.");

        public void SetVertexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count, int stream = 0,
            MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct =>
            throw new NotSupportedException("Vertex buffer data needs a GPU, which this stand-in does not have.");

        public void SetIndexBufferParams(int indexCount, IndexFormat format) =>
            throw new NotSupportedException("Index buffer layouts need a GPU, which this stand-in does not have.");

        public void SetIndexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count,
            MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct =>
            throw new NotSupportedException("Index buffer data needs a GPU, which this stand-in does not have.");

        /// <summary>Copies every channel and sub-mesh of source (used by BakeMesh).</summary>
        internal void CopyFrom(Mesh source)
        {
            positions = source.positions;
            normalChannel = source.normalChannel;
            uvChannel = source.uvChannel;
            colorChannel = source.colorChannel;
            indexBuffer = source.indexBuffer;
            parts = source.parts;
            box = source.box;
            indexFormat = source.indexFormat;
        }

        private int[] Indices(int s)
        {
            var d = parts[s];
            var result = new int[d.indexCount];
            for (int i = 0; i < result.Length; i++) result[i] = indexBuffer[d.indexStart + i] + d.baseVertex;
            return result;
        }

        /// <summary>Rebuilds the flat index buffer from per-sub-mesh index lists, in order.</summary>
        private void Layout(List<int[]> lists, List<MeshTopology> kinds)
        {
            int total = 0;
            foreach (var l in lists) total += l.Length;
            var buffer = new int[total];
            var next = new SubMeshDescriptor[lists.Count];
            int at = 0;
            for (int s = 0; s < lists.Count; s++)
            {
                Array.Copy(lists[s], 0, buffer, at, lists[s].Length);
                next[s] = new SubMeshDescriptor(at, lists[s].Length, kinds[s]);
                at += lists[s].Length;
            }
            indexBuffer = buffer;
            for (int s = 0; s < next.Length; s++) next[s] = Measure(next[s]);
            parts = next;
        }

        /// <summary>Fills a descriptor's first vertex, vertex count and bounds from its indices.</summary>
        private SubMeshDescriptor Measure(SubMeshDescriptor d)
        {
            if (d.indexCount == 0)
            {
                d.firstVertex = 0;
                d.vertexCount = 0;
                d.bounds = default;
                return d;
            }
            int lo = int.MaxValue, hi = int.MinValue;
            for (int i = 0; i < d.indexCount; i++)
            {
                int v = indexBuffer[d.indexStart + i] + d.baseVertex;
                lo = Math.Min(lo, v);
                hi = Math.Max(hi, v);
            }
            d.firstVertex = lo;
            d.vertexCount = hi - lo + 1;
            d.bounds = Around(positions, lo, Math.Min(hi + 1, positions.Length));
            return d;
        }

        private static Bounds Around(Vector3[] points, int from, int to)
        {
            if (to <= from) return default;
            Vector3 min = points[from], max = points[from];
            for (int i = from + 1; i < to; i++)
            {
                var p = points[i];
                min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }

        private bool CanRead(string what)
        {
            if (readable) return true;
            Debug.LogError("Not allowed to access " + what + " on mesh '" + name + "' (isReadable is false; Read/Write must be enabled in import settings)");
            return false;
        }

        private T[] Read<T>(T[] channel, string what) => CanRead(what) ? (T[])channel.Clone() : new T[0];

        /// <summary>A channel of the wrong length is refused (the old one stays), as the engine does.</summary>
        private T[] Channel<T>(T[] value, T[] current, string what)
        {
            var next = Copy(value);
            if (next.Length != 0 && next.Length != positions.Length)
            {
                Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return current;
            }
            return next;
        }

        private static T[] Copy<T>(T[] value) => value == null ? new T[0] : (T[])value.Clone();

        private static T[] Fit<T>(T[] channel, int count)
        {
            if (channel.Length == 0) return channel;
            var next = new T[count];
            Array.Copy(channel, next, Math.Min(count, channel.Length));
            return next;
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    /// <summary>Stand-in GPU buffer handle; it holds nothing because no GPU exists here.</summary>
    public sealed class GraphicsBuffer : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

namespace UnityEngine.Rendering
{
    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
            baseVertex = 0;
            firstVertex = 0;
            vertexCount = 0;
            bounds = default;
        }

        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }
    }

    /// <summary>
    /// This struct has no members here. Unity's descriptor carries the attribute, format, dimension
    /// and stream.
    /// </summary>
    public struct VertexAttributeDescriptor
    {
    }

    /// <summary>GPU readback: no GPU exists here, so every request completes with an error.</summary>
    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src) => new AsyncGPUReadbackRequest();
    }

    public struct AsyncGPUReadbackRequest
    {
        public bool hasError => true;

        public bool done => true;

        public void WaitForCompletion()
        {
        }

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct =>
            throw new InvalidOperationException("The readback request has an error; no data is available.");
    }
}
