/*
 * Lets the player see their own resting body in bed and seated, while FirstPersonRig.HideBody keeps
 * every renderer under the player hidden. On entering Bed or Seated it clones each visible skinned
 * renderer of the body outside the player's hierarchy, so HideBody never finds the clones; the
 * clones share the live bones, so they follow the resting pose. Parts skinned only to the head
 * (hair, beard, helmet) are left out, since the eye sits inside the head. Any other mode destroys
 * the clones. The player's own renderers are never changed, so Dispose only drops the clones.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuabeBex.FirstPerson;

internal sealed class RestingBodyView
{
    private readonly Player player;
    private readonly Transform? head;
    private readonly List<GameObject> clones = new();

    internal RestingBodyView(Player player)
    {
        this.player = player;
        Animator animator = player.GetComponentInChildren<Animator>();
        Hips = animator ? animator.GetBoneTransform(HumanBodyBones.Hips) : null;
        head = animator ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
    }

    /// <summary>
    /// The body's hips bone, or null when the body has no humanoid animator.
    /// </summary>
    internal Transform? Hips { get; }

    /// <summary>
    /// Shows the clones for Bed and Seated, building them on entry; any other mode removes them.
    /// </summary>
    internal void Show(BodyViewMode mode)
    {
        if (mode is not (BodyViewMode.Bed or BodyViewMode.Seated))
        {
            Dispose();
            return;
        }
        if (clones.Count > 0) return;
        foreach (SkinnedMeshRenderer source in player.GetComponentsInChildren<SkinnedMeshRenderer>(false))
        {
            if (!source.enabled || !source.sharedMesh || OnlyHead(source)) continue;
            GameObject clone = new("Resting body " + source.name) { layer = source.gameObject.layer };
            SkinnedMeshRenderer view = clone.AddComponent<SkinnedMeshRenderer>();
            view.sharedMesh = source.sharedMesh; view.bones = source.bones; view.rootBone = source.rootBone;
            view.localBounds = source.localBounds; view.sharedMaterials = source.sharedMaterials;
            // The hidden body keeps casting the shadow.
            view.shadowCastingMode = ShadowCastingMode.Off;
            clones.Add(clone);
        }
    }

    private bool OnlyHead(SkinnedMeshRenderer renderer) =>
        head && renderer.bones.Length > 0 && renderer.bones.All(bone => bone && bone.IsChildOf(head!));

    internal void Dispose()
    {
        foreach (GameObject clone in clones) Object.Destroy(clone);
        clones.Clear();
    }
}
