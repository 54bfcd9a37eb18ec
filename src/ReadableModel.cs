/*
 * Returns a CPU-readable mesh for a given mesh. A readable mesh is returned as it is. An
 * unreadable one is rebuilt by reading its vertex and index buffers back from the GPU into a new
 * mesh. Each result is cached per source mesh, and a failure is cached as null so that mesh is not
 * read back again. Clear destroys every cached copy and empties the cache, so later calls read
 * back again.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Safehouse
{
    internal static class ReadableModel
    {
        /// <summary>
        /// Maps a source mesh to its readable copy. A null value records a failed copy, so
        /// TryGetValue still succeeds and Get returns null with no new readback.
        /// </summary>
        static readonly Dictionary<Mesh, Mesh> copies = new Dictionary<Mesh, Mesh>();

        internal static Mesh Get(Mesh source)
        {
            if (!source || source.isReadable) return source;
            if (copies.TryGetValue(source, out Mesh cached)) return cached;
            // Without readback support nothing is cached, so a later call checks the support
            // again.
            if (!SystemInfo.supportsAsyncGPUReadback) return null;

            var copy = new Mesh { name = source.name + " (CPU)" };
            try
            {
                copy.SetVertexBufferParams(source.vertexCount, source.GetVertexAttributes());
                for (int s = 0; s < source.vertexBufferCount; s++)
                    using (var buffer = source.GetVertexBuffer(s))
                    {
                        var request = AsyncGPUReadback.Request(buffer);
                        // WaitForCompletion blocks the calling thread until the GPU data arrives,
                        // which keeps Get synchronous.
                        request.WaitForCompletion();
                        if (request.hasError) throw new InvalidOperationException("Vertex readback failed");
                        var data = request.GetData<byte>();
                        // Copies exactly vertexCount times the stream's stride, for example 100
                        // vertices at a 32-byte stride gives 3200 bytes for that stream.
                        copy.SetVertexBufferData(data, 0, 0, source.vertexCount * source.GetVertexBufferStride(s), s);
                    }

                int indexStride = source.indexFormat == IndexFormat.UInt32 ? 4 : 2;
                using (var buffer = source.GetIndexBuffer())
                {
                    var request = AsyncGPUReadback.Request(buffer);
                    request.WaitForCompletion();
                    if (request.hasError) throw new InvalidOperationException("Index readback failed");
                    var data = request.GetData<byte>();
                    // The index count is the furthest end of any submesh. Submeshes at [0,300) and
                    // [300,420) give 420, and only that many indices are copied.
                    int count = 0;
                    for (int s = 0; s < source.subMeshCount; s++)
                    {
                        var part = source.GetSubMesh(s);
                        count = Math.Max(count, part.indexStart + part.indexCount);
                    }
                    copy.SetIndexBufferParams(count, source.indexFormat);
                    copy.SetIndexBufferData(data, 0, 0, count * indexStride, flags: 0);
                }

                copy.subMeshCount = source.subMeshCount;
                for (int s = 0; s < source.subMeshCount; s++)
                    copy.SetSubMesh(s, source.GetSubMesh(s), MeshUpdateFlags.DontRecalculateBounds);
                copy.bounds = source.bounds;
                copies[source] = copy;
                return copy;
            }
            catch (Exception exception)
            {
                // On any failure the partial copy is destroyed and null is cached.
                UnityEngine.Object.Destroy(copy);
                Debug.LogWarning("Safehouse Studio | Cannot read mesh " + source.name + " | " + exception.Message);
                copies[source] = null;
                return null;
            }
        }

        internal static void Clear()
        {
            // Null entries left by failed copies are skipped by the Unity null check.
            foreach (var mesh in copies.Values) if (mesh) UnityEngine.Object.Destroy(mesh);
            copies.Clear();
        }
    }
}
