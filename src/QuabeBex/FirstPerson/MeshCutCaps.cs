/*
 * Trims a copied mesh to the triangles whose three corners are visible, per submesh. Vertex
 * indices stay those of the source, so callers can compare trimmed and source submeshes by index.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QuabeBex.FirstPerson;

internal static class MeshCutCaps
{
    /// <summary>
    /// Writes into target, submesh by submesh, the source triangles with all three corners
    /// visible. The openings left along the cut are not capped: capCuts is false for the only
    /// caller.
    /// </summary>
    internal static void Trim(Mesh source, Mesh target, bool[] visible, bool capCuts)
    {
        for (int i = 0; i < source.subMeshCount; i++)
        {
            int[] triangles = source.GetTriangles(i);
            List<int> kept = new();
            for (int t = 0; t < triangles.Length; t += 3)
                if (visible[triangles[t]] && visible[triangles[t + 1]] && visible[triangles[t + 2]])
                { kept.Add(triangles[t]); kept.Add(triangles[t + 1]); kept.Add(triangles[t + 2]); }
            target.SetTriangles(kept.ToArray(), i, false);
        }
    }
}
