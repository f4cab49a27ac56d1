/*
 * Adds invisible trigger boxes to listed plant prefabs in the scene's prefab registry, and lets
 * callers test whether an object is one of those plants. AddMissingContacts looks up each listed
 * name, keeps only prefabs carrying a Destructible or Pickable component, and skips any that
 * already have an enabled collider on the given layers. For the rest it builds one box that covers
 * all of the prefab's shown mesh renderers. Contains matches objects by prefab name.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Solrenia.FieldArtillery;

/// <summary>
/// Gives small natural plants, pickables and destructibles a contact volume.
/// These small WorldGen objects often lack colliders outside their visible branches.
/// </summary>
internal static class NaturalBrush
{
    /// <summary>
    /// Names are compared ordinally and ignoring case, so "bush01" and "Bush01" are the same entry.
    /// </summary>
    private static readonly HashSet<string> Prefabs = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "AshlandsBush1",
        "AshlandsBush2",
        "Bush01",
        "Bush01_deepnorth",
        "Bush01_heath",
        "Bush02_en",
        "HoleRock_rootBush1",
        "shrub_2",
        "shrub_2_heath",
        "RaspberryBush",
        "BlueberryBush",
        "CloudberryBush",
        "LingonberryBush",
        "FernAshlands",
        "FernFiddleHeadAshlands",
        "Beech_small1",
        "Beech_small2",
        "FirTree_small",
        "FirTree_small_dead",
        "SnowFirTree_small",
        "YggaShoot_small1",
        "Beech_Sapling",
        "Birch_Sapling",
        "FirTree_Sapling",
        "FirTree_big_Sapling",
        "PineTree_Sapling",
        "Oak_Sapling"
    };

    /// <summary>
    /// Unity's bool conversion makes null or destroyed objects return false before their name is
    /// read.
    /// </summary>
    internal static bool Contains(GameObject target) =>
        target && Prefabs.Contains(Utils.GetPrefabName(target));

    /// <summary>
    /// Adds a non-rendering trigger box around the renderers of supported prefabs that lack collision.
    /// Having any enabled collider on the given layers is treated as authoritative, including mesh colliders.
    /// </summary>
    internal static void AddMissingContacts(ZNetScene scene, int layers)
    {
        // GetPrefab can return nothing for a name the scene lacks, and the prefab check drops
        // those names.
        foreach (GameObject prefab in Prefabs.Select(scene.GetPrefab).Where(prefab =>
                     prefab && (prefab.GetComponent<Destructible>() || prefab.GetComponent<Pickable>())))
        {
            // Inactive children are searched too. A collider counts only if its layer's bit is set
            // in the mask: for example, layer 9 needs bit 512.
            if (prefab.GetComponentsInChildren<Collider>(true)
                    .Any(collider => collider.enabled && (layers & (1 << collider.gameObject.layer)) != 0))
            {
                continue;
            }

            // Only what shows with the prefab counts: renderers under an inactive child, such as an
            // alternate visual state, and disabled renderers are left out of the box.
            Transform[] hidden = prefab.GetComponentsInChildren<Transform>(true)
                .Where(child => child != prefab.transform && !child.gameObject.activeSelf).ToArray();
            MeshRenderer[] renderers = prefab.GetComponentsInChildren<MeshRenderer>(true)
                .Where(renderer => renderer.enabled && !hidden.Any(renderer.transform.IsChildOf)).ToArray();
            if (renderers.Length == 0)
            {
                continue;
            }

            // Seeding with the first renderer's bounds, not a default Bounds, keeps the world
            // origin out of the union.
            Bounds bounds = renderers[0].bounds;
            foreach (MeshRenderer renderer in renderers.Skip(1))
            {
                bounds.Encapsulate(renderer.bounds);
            }

            GameObject contact = new("Natural brush contact") { layer = LayerMask.NameToLayer("Default_small") };
            contact.transform.SetParent(prefab.transform, false);
            // Renderer bounds are in world space, so the centre is converted into the prefab's
            // local space, where the child is placed.
            contact.transform.localPosition = prefab.transform.InverseTransformPoint(bounds.center);
            BoxCollider collider = contact.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            // The world-space size is turned into local units through the prefab's scale and
            // rotation, matching the child's local frame.
            collider.size = prefab.transform.InverseTransformVector(bounds.size);
        }
    }
}
