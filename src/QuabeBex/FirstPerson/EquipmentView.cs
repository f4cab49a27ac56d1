/*
 * Builds a second, view-layer copy of the body's lower arms and of each held item, and poses it,
 * with all positions measured in the local space of the parent transform, whose z axis serves as
 * depth in front of the camera. Update runs each frame: it refreshes the item clones through
 * HeldVisual, rebuilds the arm mesh when the body mesh changes, copies material properties and
 * blend shapes, and may sample a ready pose that RememberReadyPose bakes into a flat set of proxy
 * bones. While ready or dipping for a reload, the arm renderer skins from those proxy bones and
 * the items move onto their remembered pose; otherwise it skins from the live body bones. The
 * framing methods then compute a view shift from the camera's field of view and may remove hands
 * from frameHands, which Update resets from the caller's mask each frame; the mask only reaches
 * the mesh triangles through ApplyHandVisibility, so it reflects whichever framing calls ran
 * before it. Dispose destroys every clone and the proxy skeleton.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuabeBex.FirstPerson;

// A visual clone of the body's arms and of the held items.  Ready and reload poses are played on proxy
// bones under the view, while the live rig stays untouched.
internal sealed class EquipmentView
{
    /// <summary>
    /// Reference frame for all view-space maths: clones, the proxy root and the arm renderer are
    /// parented here, and its local z is the depth that the framing methods clip against.
    /// </summary>
    readonly Transform parent;
    readonly int layer;
    /// <summary>
    /// One scratch block is reused for every copy of a source renderer's properties onto its clone,
    /// so no block is allocated per frame.
    /// </summary>
    readonly MaterialPropertyBlock properties = new();
    readonly HeldVisual left;
    readonly HeldVisual right;
    /// <summary>
    /// Body mesh the arm view was last built from; a different or null mesh in Update triggers
    /// ClearBody and a rebuild.
    /// </summary>
    Mesh sourceMesh;
    /// <summary>
    /// Two separate instances let shouldered items use arm-only weights; SetHands rewrites the
    /// triangles of whichever one is shown.
    /// </summary>
    Mesh armMesh, shoulderedArmMesh;
    /// <summary>
    /// Source vertex, bind pose and weight data kept for the CPU skinning in SleeveClearance.
    /// </summary>
    Vector3[] armVertices;
    Matrix4x4[] armBindPoses;
    BoneWeight[] armWeights, shoulderedWeights;
    /// <summary>
    /// Indices of kept vertices that border removed geometry, where the sleeve is cut open; null
    /// until a view is built.
    /// </summary>
    int[] sleeveEdge;
    /// <summary>
    /// Per-vertex side (Left, Right or None), taken from the dominant forearm or hand weight.
    /// </summary>
    VisibleHands[] vertexHands;
    /// <summary>
    /// Triangle lists indexed as [(int)mask][submesh]; slot 0 for None stays null because SetHands
    /// returns before reading it when no hand is shown.
    /// </summary>
    int[][][] handTriangles;
    /// <summary>
    /// Mask whose triangles SetHands last wrote, used to skip rewriting an unchanged mesh.
    /// </summary>
    VisibleHands displayedHands;
    /// <summary>
    /// Per-frame hand mask: reset from the caller in Update, narrowed by Update and
    /// KeepBoltExitInFrame, and applied by ApplyHandVisibility.
    /// </summary>
    VisibleHands frameHands;
    bool useShoulderedWeights;
    SkinnedMeshRenderer view;
    /// <summary>
    /// readyBones shares its indices with liveBones; each entry is a flat copy under readyRoot, or
    /// null where the live bone is null.
    /// </summary>
    Transform[] liveBones, readyBones;
    (Vector3 Position, Quaternion Rotation, Vector3 Scale)[] readyBonePose;
    Transform liveRoot, readyRoot;
    Vector3 readyBodyPosition;
    Quaternion readyBodyRotation;
    bool usingProxyBones;
    Transform leftUpperArm, leftForearm, leftHandBone, liveLeftHand, rightUpperArm, rightForearm, rightHandBone, liveRightHand;
    Vector3 heldGrip;
    /// <summary>
    /// Items the current ready pose was sampled with; a change discards that pose.
    /// </summary>
    GameObject poseLeft, poseRight;
    /// <summary>
    /// sampleAfter throttles resampling of non-shouldered items, equipPoseReadyAt delays sampling
    /// after a switch or a reload, and reloadDip runs from 0 to 1 as a shouldered reload
    /// progresses.
    /// </summary>
    float sampleAfter, equipPoseReadyAt, reloadDip;
    bool haveReadyPose;
    /// <summary>
    /// True only when a shouldered item was sampled after its settle delay; until then no hands are
    /// shown for it.
    /// </summary>
    bool haveSettledReadyPose;

    public EquipmentView(Transform parent, int layer)
    {
        this.parent = parent; this.layer = layer;
        left = new HeldVisual(parent, layer); right = new HeldVisual(parent, layer);
    }

    /// <summary>
    /// World position of the grip as displayed after ready posing and offsets, or zero without a
    /// grip.
    /// </summary>
    internal Vector3 DisplayGrip { get; private set; }

    /// <summary>
    /// The right item is asked first, so when both carry a bolt frame the right one wins.
    /// </summary>
    internal bool TryGetBoltLaunch(GameObject equipped, out Vector3 point)
    {
        return right.TryGetBoltLaunch(equipped, out point) || left.TryGetBoltLaunch(equipped, out point);
    }

    /// <summary>
    /// Raises the view shift so the projectile exit sits no lower than 74% of the way from screen
    /// center to the bottom edge. Example: a 60° field of view gives tan 30° ≈ 0.577; at depth 0.7
    /// the limit is -0.74 × 0.7 × 0.577 ≈ -0.299, so an exit at y = -0.4 needs shift.y of at least
    /// about 0.101. Nothing changes while the reload dip exceeds 0.02, without a launch point, or
    /// when the exit is at or behind the near plane.
    /// </summary>
    internal void KeepBoltExitInFrame(Camera camera, GameObject equipped, ref Vector3 shift)
    {
        if (reloadDip > 0.02f || !TryGetBoltLaunch(equipped, out Vector3 point)) return;
        Vector3 from = parent.InverseTransformPoint(point);
        float depth = from.z - shift.z;
        if (depth <= camera.nearClipPlane) return;
        float required = -0.74f * depth * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) - from.y;

        // Each hand may have a different sleeve.  Judge each hand by its own arm, not the silhouette
        // of the pair.
        if (view && frameHands != VisibleHands.None && shift.y < required)
        {
            // SleeveClearance returns how far the shift must drop to hide the sleeve; when
            // required exceeds minus that clearance, lifting to required would expose that sleeve,
            // so its hand is removed from frameHands.
            float leftClearance = SleeveClearance(camera, shift.x, -shift.z, VisibleHands.Left);
            float rightClearance = SleeveClearance(camera, shift.x, -shift.z, VisibleHands.Right);
            // A hand whose sleeve would come into view after this shift is hidden.
            if (leftClearance + required > 0f) frameHands &= ~VisibleHands.Left;
            if (rightClearance + required > 0f) frameHands &= ~VisibleHands.Right;
        }
        // The shift is only ever raised here; one already above the requirement is kept.
        shift.y = Mathf.Max(shift.y, required);
    }

    /// <summary>
    /// Uses frameHands as Update and this frame's framing calls left it, on the mesh that matches
    /// the current weights.
    /// </summary>
    internal void ApplyHandVisibility()
    {
        if (view) SetHands(useShoulderedWeights ? shoulderedArmMesh : armMesh, frameHands);
    }

    /// <summary>
    /// Both steps only push the content farther away or lower. When no item part is visible,
    /// NearestDepth is positive infinity and shift.z is left unchanged.
    /// </summary>
    internal void FrameMelee(Camera camera, ref Vector3 shift)
    {
        // First clear the held weapon, then the arm sleeve using the same projected clearance as
        // ranged weapons.  Never clamp upward into the item.
        float weapon = Mathf.Min(left.NearestDepth(), right.NearestDepth());
        // Keeps the nearest visible item surface at least 0.04 beyond the near plane once the
        // shift's depth is applied; depth is reduced by shift.z, so a smaller value moves content
        // away.
        shift.z = Mathf.Min(shift.z, weapon - camera.nearClipPlane - 0.04f);
        // -shift.z is passed as the depth offset so that sleeve vertices are judged at the depth
        // the content will have after the shift.
        float sleeve = SleeveClearance(camera, shift.x, -shift.z);
        if (sleeve > 0f) shift.y = Mathf.Min(shift.y, -sleeve);
    }

    /// <summary>
    /// Per-frame entry point. It runs before the framing methods and ApplyHandVisibility, because
    /// it resets frameHands and places the proxy bones that they read.
    /// </summary>
    internal void Update(SkinnedMeshRenderer body, GameObject leftItem, GameObject rightItem,
        bool leftTorch, bool rightTorch, Camera camera, Transform grip, bool ready, bool sampling,
        bool shouldered, bool compactGrip, bool reloading, VisibleHands hands)
    {
        // A change of either item discards the ready pose, the settle state and the reload dip.
        if (leftItem != poseLeft || rightItem != poseRight)
        {
            haveReadyPose = false; haveSettledReadyPose = false; reloadDip = 0f;
            poseLeft = leftItem; poseRight = rightItem;
            // Wait a moment after switching items before sampling, so the old item's grip is not used.
            equipPoseReadyAt = Time.unscaledTime + 0.18f;
        }
        // Item clones are refreshed before the body, so the pose sampled below uses this frame's
        // item transforms.
        left.Update(leftItem, leftTorch, properties);
        right.Update(rightItem, rightTorch, properties);

        Mesh bodyMesh = body ? body.sharedMesh : null;
        // A null body gives a null mesh, which clears the view; an unreadable mesh or mismatched
        // weights leave view null.
        if (sourceMesh != bodyMesh)
        {
            ClearBody();
            sourceMesh = bodyMesh;
            if (bodyMesh) BuildArmView(body);
        }
        // Without a view, DisplayGrip and frameHands keep their previous values.
        if (!view || !body) return;

        useShoulderedWeights = shouldered;
        frameHands = hands;
        // The live pose is applied every frame; the proxy branch below overrides it with a local
        // pose.
        view.transform.SetPositionAndRotation(body.transform.position, body.transform.rotation);
        view.transform.localScale = body.transform.lossyScale;

        body.GetPropertyBlock(properties);
        view.SetPropertyBlock(properties);
        // Blend shape indices match because both arm meshes are instances of sourceMesh.
        for (int i = 0; i < sourceMesh.blendShapeCount; i++)
            view.SetBlendShapeWeight(i, body.GetBlendShapeWeight(i));

        // A single left item without a right item is treated as held on the left.
        bool heldOnLeft = leftItem && !rightItem;
        // For shouldered items the dip rises to 1 over 0.1 seconds of reloading and falls back
        // over 0.14 seconds; other items hold it at 0. At 60 frames per second the rising step is
        // about 0.167 per frame, so the dip reaches 1 in six frames.
        reloadDip = shouldered ? Mathf.MoveTowards(reloadDip, reloading ? 1f : 0f, Time.unscaledDeltaTime / (reloading ? 0.1f : 0.14f)) : 0f;
        // While a shouldered item reloads without a settled pose, the settle time keeps moving
        // forward, so sampling waits until 0.18 seconds after the reload ends.
        if (shouldered && reloading && !haveSettledReadyPose) equipPoseReadyAt = Time.unscaledTime + 0.18f;
        // A shouldered item samples once after its settle time; other items resample every 0.075
        // seconds while the caller asks for sampling.
        bool sampleNow = sampling && (shouldered ? !haveSettledReadyPose && Time.unscaledTime >= equipPoseReadyAt : Time.unscaledTime >= sampleAfter);
        // A pose is also taken at once on first entering ready or reload without one, even before
        // the settle time.
        if (grip && ((ready || reloading) && !haveReadyPose || sampleNow))
        {
            RememberReadyPose(camera, grip, camera.WorldToViewportPoint(grip.position), shouldered, compactGrip, heldOnLeft);
            sampleAfter = Time.unscaledTime + 0.075f;
            // A forced first sample leaves the settled flag false, so a shouldered item is sampled
            // again once its timer allows.
            haveSettledReadyPose = shouldered && sampleNow;
        }
        bool held = ready && haveReadyPose && grip;
        bool dipping = reloadDip > 0f && haveReadyPose && grip;
        bool proxy = held || dipping;
        // Bones and root are swapped only when the choice changes.
        if (proxy != usingProxyBones) { view.bones = proxy ? readyBones : liveBones; view.rootBone = proxy ? readyRoot : liveRoot; usingProxyBones = proxy; }
        Vector3 displayGrip = grip ? parent.InverseTransformPoint(grip.position) : Vector3.zero;
        if (proxy)
        {
            // The snapshot is restored every frame because OffsetView moves the proxy bones;
            // without this the offsets would pile up.
            for (int i = 0; i < readyBones.Length; i++) if (readyBones[i])
            {
                var pose = readyBonePose[i]; readyBones[i].SetLocalPositionAndRotation(pose.Position, pose.Rotation); readyBones[i].localScale = pose.Scale;
            }
            view.transform.SetLocalPositionAndRotation(readyBodyPosition, readyBodyRotation);
            // HeldVisual.Update set the item clones to their live pose this frame, so the ready
            // pose is applied fresh rather than stacked.
            left.UseReadyPose(); right.UseReadyPose(); displayGrip = heldGrip;

            // Push the held items forward when they come too close to the camera.
            float push = Mathf.Max(0f, 0.17f - Mathf.Min(left.NearestDepth(), right.NearestDepth()));
            // push is how far the nearest visible part lies inside 0.17 of the camera: a
            // part at 0.12 gives a forward push of 0.05. With no visible parts, NearestDepth is
            // infinite and nothing moves.
            if (push > 0f) displayGrip += OffsetView(Vector3.forward * push);

            // While reloading, lower the view so the held item stays below the dipping view slope.
            if (shouldered)
            {
                // The fraction eases from 0.30 with no dip to 0.09 at full dip, so viewHalfHeight
                // goes from -0.4 to -0.82 times the tangent: a line through the camera that drops
                // more steeply as the reload progresses.
                float fraction = Mathf.SmoothStep(0.30f, 0.09f, reloadDip);
                float viewHalfHeight = (2f * fraction - 1f) * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
                // Measures the left item when it is held alone, otherwise the right one; a
                // positive gap is how far the item pokes above that line, and the whole view moves
                // down by that amount.
                float gap = (heldOnLeft ? left : right).HeightAbove(viewHalfHeight);
                if (gap > 0f) displayGrip += OffsetView(Vector3.down * gap);
            }
        }
        HeldVisual active = heldOnLeft ? left : right;
        // The chosen bone is the free hand opposite the held item, read from the proxy or live rig
        // to match what the renderer skins. Below, a shouldered item without a settled pose hides
        // both hands; otherwise the free hand is removed only when the active item has an enabled
        // bolt frame clone and the hand lies outside its box.
        Transform handBone = usingProxyBones ? (heldOnLeft ? rightHandBone : leftHandBone) : (heldOnLeft ? liveRightHand : liveLeftHand);

        // Shouldered items show no hands until a settled ready pose exists.  Otherwise the free hand is
        // hidden only once its wrist leaves the region around the crossbow's bolt frame.
        if (shouldered && !haveSettledReadyPose) frameHands = VisibleHands.None;
        else if (handBone && active.IsFreeCrossbowHand(handBone.position))
            frameHands &= ~(heldOnLeft ? VisibleHands.Right : VisibleHands.Left);
        DisplayGrip = grip ? parent.TransformPoint(displayGrip) : Vector3.zero;
    }

    /// <summary>
    /// Adds to the shift so that a bow's grip lands 55% of the half-width left and 52% of the
    /// half-height below center. Example: a grip at z 0.4 whose nearest part is at 0.3 gives depth
    /// max(0.15, -0.14) = 0.15, which places the grip at 0.55.
    /// </summary>
    internal void FrameBow(Camera camera, Transform grip, ref Vector3 shift)
    {
        Vector3 point = parent.InverseTransformPoint(grip.position);
        // The first term brings the grip into the 0.55 to 0.76 depth range (it is negative when
        // the grip lies farther); the second keeps every visible part at least 0.16 away; the
        // larger term wins.
        float depth = Mathf.Max(Mathf.Clamp(point.z, 0.55f, 0.76f) - point.z, 0.16f - Mathf.Min(left.NearestDepth(), right.NearestDepth()));
        float halfHeight = (point.z + depth) * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        // A negative z moves content away, which matches the -shift.z depth offset used by
        // SleeveClearance.
        shift += new Vector3(-0.55f * halfHeight * camera.aspect - point.x, -0.52f * halfHeight - point.y, -depth);

        // Lower the view only as far as needed to keep the sleeve out of frame, with a lower limit.
        float sleeve = SleeveClearance(camera, shift.x, -shift.z);
        if (sleeve > 0f)
        {
            float displayedBelowFinal = -0.84f * halfHeight - point.y;
            // The drop taken to hide the sleeve is capped so the grip goes no lower than 84% of
            // the half-height below center.
            shift.y = Mathf.Max(displayedBelowFinal, Mathf.Min(shift.y, -sleeve));
        }
    }

    // How far the view must drop so that no visible sleeve edge vertex reaches into the camera's frame.
    internal float SleeveClearance(Camera camera, float horizontalOffset, float depthOffset = 0f, VisibleHands hands = VisibleHands.Both)
    {
        // Returns 0 without a view, when no hands are shown, or before sleeve data exists.
        if (!view || frameHands == VisibleHands.None || sleeveEdge == null) return 0f;
        // Bones and weights match what the renderer is currently skinning with, so the CPU result
        // agrees with what is drawn.
        Transform[] bones = usingProxyBones ? readyBones : liveBones;
        BoneWeight[] weights = useShoulderedWeights ? shoulderedWeights : armWeights;
        // Both values are per unit of depth, so the frame edge at depth z lies at z times these.
        float halfHeight = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad), halfWidth = halfHeight * camera.aspect;
        float required = 0f;
        foreach (int v in sleeveEdge)
        {
            // Skips vertices of hands that are hidden or not asked for.
            if ((vertexHands[v] & frameHands & hands) == 0) continue;
            Vector3 vertex = armVertices[v];
            // Linear blend skinning: each influence moves the vertex by its bind pose and then by
            // the bone's world matrix, scaled by its weight; missing bones and zero weights add
            // nothing.
            Func<int, float, Vector3> Bone = (index, amount) =>
                amount <= 0f || !bones[index] ? Vector3.zero : bones[index].TransformPoint(armBindPoses[index].MultiplyPoint3x4(vertex)) * amount;
            BoneWeight weight = weights[v];
            Vector3 point = parent.InverseTransformPoint(Bone(weight.boneIndex0, weight.weight0) + Bone(weight.boneIndex1, weight.weight1) +
                Bone(weight.boneIndex2, weight.weight2) + Bone(weight.boneIndex3, weight.weight3));
            // Simulates the depth the vertex will have after the caller's shift.
            point.z += depthOffset;
            // A vertex behind the near plane, or outside the horizontal frame with a 0.035 margin,
            // cannot be seen.
            if (point.z < camera.nearClipPlane || Mathf.Abs(point.x + horizontalOffset) > point.z * halfWidth + 0.035f) continue;
            // The bottom frame edge at depth z is y = -z·halfHeight, so this is the vertex's
            // height above that edge plus the margin. Example: a vertex at (0, -0.25, 0.5) with
            // halfHeight 0.577 lies 0.039 above the edge and needs a drop of 0.074.
            required = Mathf.Max(required, point.y + point.z * halfHeight + 0.035f);
        }
        return required;
    }

    /// <summary>
    /// Samples the body and items as they are this frame and bakes a pose that moves the grip to a
    /// fixed screen position, storing the result in readyBonePose, the body and item ready poses,
    /// and heldGrip.
    /// </summary>
    void RememberReadyPose(Camera camera, Transform grip, Vector3 screenPoint, bool shouldered, bool compactGrip, bool heldOnLeft)
    {
        // Proxy bones are created once per body as flat children of readyRoot, so their local
        // values are in parent space and moving one never drags another.
        if (!readyRoot)
        {
            readyRoot = new GameObject("Native ranged ready pose").transform; readyRoot.SetParent(parent, false); readyBonePose = new (Vector3, Quaternion, Vector3)[liveBones.Length];
            readyBones = Array.ConvertAll(liveBones, bone =>
            {
                if (!bone) return null;
                Transform copy = new GameObject(bone.name).transform; copy.SetParent(readyRoot, false);
                return copy;
            });
            // Looked up by exact name among readyRoot's direct children; a missing name stays
            // null, and TuckReadyArm then does nothing for that side.
            leftUpperArm = readyRoot.Find("LeftArm"); leftForearm = readyRoot.Find("LeftForeArm"); leftHandBone = readyRoot.Find("LeftHand");
            rightUpperArm = readyRoot.Find("RightArm"); rightForearm = readyRoot.Find("RightForeArm"); rightHandBone = readyRoot.Find("RightHand");
        }
        Vector3 gripView = parent.InverseTransformPoint(grip.position);
        // Shouldered items are aligned in the held item's own frame, not the camera frame.
        Quaternion shoulderedTurn = shouldered ? Quaternion.Inverse(heldOnLeft ? left.Rotation : right.Rotation) * parent.rotation : Quaternion.identity;
        // The target depth is clamped to 0.56–0.76, and the screen fractions below are scaled by
        // the frame half-height at that depth.
        float depth = Mathf.Clamp(gripView.z, 0.56f, 0.76f), halfHeight = depth * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        // Example: 60° field of view, grip at z 0.9, aspect 16:9: depth 0.76, halfHeight ≈ 0.439,
        // right-side x ≈ 0.33 × 0.439 × 1.778 ≈ 0.257 and y ≈ -0.72 × 0.439 ≈ -0.316.
        float x = (heldOnLeft && !shouldered ? -0.43f : 0.33f) * halfHeight * camera.aspect;
        Vector3 readyGrip = new(x, (shouldered ? -0.86f : -0.72f) * halfHeight, depth);

        // A grip already in the lower part of the screen is kept where it is.
        if (!shouldered && screenPoint.z > 0.40f && screenPoint.x > 0.08f && screenPoint.x < 0.92f && screenPoint.y > 0.07f && screenPoint.y < 0.47f)
            readyGrip = gripView;
        // A non-shouldered grip already in front of the camera and within 8–92% across and 7–47%
        // up the viewport keeps its place. For shouldered items the turn maps the item's sampled
        // rotation to identity, since Inverse(item)·parent·Inverse(parent)·item cancels, so the
        // item faces along the view axes; without an item the turn is identity.
        ReadyPose pose = new(parent, shouldered ? shoulderedTurn : Quaternion.identity, gripView, readyGrip);
        // This must run before TuckReadyArm, which edits the copied bones.
        CopyArmBones(pose);
        if (compactGrip)
        {
            TuckReadyArm(leftUpperArm, leftForearm, leftHandBone, -1f, shouldered);
            TuckReadyArm(rightUpperArm, rightForearm, rightHandBone, 1f, shouldered);
            // The free hand is moved down out of view unless a shouldered item keeps it on screen.
            Transform unsupported = heldOnLeft ? rightHandBone : leftHandBone;
            // With a compact grip, a missing free hand is skipped. Otherwise each arm bone on the
            // free hand's side is dropped 0.82 below its tucked spot, unless a shouldered item
            // keeps that hand inside the viewport.
            if (unsupported)
            {
                Vector3 handViewport = camera.WorldToViewportPoint(unsupported.position);
                if (!shouldered || handViewport.z < 0.2f || handViewport.y > 0.74f || handViewport.x < 0.02f || handViewport.x > 0.98f)
                {
                    string prefix = heldOnLeft ? "Right" : "Left";
                    // Name prefixes are compared case-sensitively, and IsArmBone checks the live
                    // bone because the flat proxy copies lack the live hierarchy.
                    for (int i = 0; i < readyBones.Length; i++) if (readyBones[i] && readyBones[i].name.StartsWith(prefix, StringComparison.Ordinal) &&
                        IsArmBone(liveBones[i])) readyBones[i].localPosition += Vector3.down * 0.82f;
                }
            }
        }
        // Taken from the live world pose that Update applied earlier this frame.
        readyBodyPosition = pose.Position(view.transform.position); readyBodyRotation = pose.Rotation(view.transform.rotation);
        // The snapshot is taken after tucking, so each frame can restore it before offsets are
        // applied.
        for (int i = 0; i < readyBones.Length; i++) if (readyBones[i])
            readyBonePose[i] = (readyBones[i].localPosition, readyBones[i].localRotation, readyBones[i].localScale);
        left.RememberReadyPose(pose); right.RememberReadyPose(pose);
        heldGrip = readyGrip; haveReadyPose = true;
    }

    /// <summary>
    /// Moves the proxy skeleton, the arm renderer and the item clones by the same parent-space
    /// offset, and returns the offset so the caller can add it to the display grip. Because the
    /// proxy bones are flat, shifting each local position moves the whole skeleton rigidly.
    /// </summary>
    Vector3 OffsetView(Vector3 offset)
    {
        foreach (Transform bone in readyBones) if (bone) bone.localPosition += offset;
        view.transform.localPosition += offset; Vector3 worldOffset = parent.TransformVector(offset);
        left.Offset(worldOffset); right.Offset(worldOffset);
        return offset;
    }

    void CopyArmBones(ReadyPose pose)
    {
        // All live bones are copied, not only arm bones, so the whole skinned mesh follows the
        // ready pose.
        for (int i = 0; i < liveBones.Length; i++) if (liveBones[i])
        {
            Transform source = liveBones[i];
            readyBones[i].SetLocalPositionAndRotation(pose.Position(source.position), pose.Rotation(source.rotation));
            readyBones[i].localScale = source.lossyScale;
        }
    }

    /// <summary>
    /// Keeps the hand in place and rebuilds the chain backwards: the forearm is pointed along the
    /// first goal direction and the upper arm along the second, each keeping its length, and each
    /// bone's rotation is turned by the same change of direction. side is -1 for the left arm and 1
    /// for the right, mirroring x.
    /// </summary>
    static void TuckReadyArm(Transform upper, Transform elbow, Transform hand, float side, bool shouldered)
    {
        if (!upper || !elbow || !hand) return;
        Vector3 forearm = hand.localPosition - elbow.localPosition, upperArm = elbow.localPosition - upper.localPosition;
        Vector3 elbowGoal = shouldered ? new Vector3(side * -0.38f, 0.86f, 0.34f) : new Vector3(side * -0.45f, 0.72f, 0.52f), handGoal = shouldered ? new Vector3(side * -0.29f, 0.92f, 0.28f) : new Vector3(side * -0.42f, 0.56f, 0.72f);
        Vector3 nextForearm = elbowGoal.normalized * forearm.magnitude, nextUpperArm = handGoal.normalized * upperArm.magnitude;
        elbow.SetLocalPositionAndRotation(hand.localPosition - nextForearm, Quaternion.FromToRotation(forearm, nextForearm) * elbow.localRotation);
        upper.SetLocalPositionAndRotation(elbow.localPosition - nextUpperArm, Quaternion.FromToRotation(upperArm, nextUpperArm) * upper.localRotation);
    }

    internal bool MeetsCover(Vector3 viewToWorld, float padding, Func<Vector3, Vector3, Quaternion, bool> intersectsCover)
    {
        return left.MeetsCover(viewToWorld, padding, intersectsCover) || right.MeetsCover(viewToWorld, padding, intersectsCover);
    }

    /// <summary>
    /// Height by which the items would stand above a line at 84% of the half-height below center
    /// once the shift is applied; negative infinity when no part is visible.
    /// </summary>
    internal float CoverDropLimit(Camera camera, Vector3 viewShift)
    {
        float slope = -0.84f * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        return Mathf.Max(left.HeightAbove(slope), right.HeightAbove(slope)) + viewShift.y + slope * viewShift.z;
    }

    // Only looped particle systems without any script on them are cloned as torch fire.
    internal static bool IsStockTorchEffect(ParticleSystemRenderer renderer)
    {
        // Any MonoBehaviour on the same object rules the effect out.
        return renderer && renderer.TryGetComponent(out ParticleSystem system) && system.main.loop &&
            !renderer.GetComponent<MonoBehaviour>();
    }

    void BuildArmView(SkinnedMeshRenderer body)
    {
        // An unreadable mesh produces no view, and Update keeps returning early until the body
        // mesh changes.
        if (!sourceMesh.isReadable) return;
        Transform[] bones = body.bones;
        liveLeftHand = Array.Find(bones, bone => bone && bone.name == "LeftHand"); liveRightHand = Array.Find(bones, bone => bone && bone.name == "RightHand");
        BoneWeight[] weights = sourceMesh.boneWeights;
        // Without one weight entry per vertex the vertices cannot be classified, so the view is
        // not built.
        if (weights.Length != sourceMesh.vertexCount) return;
        armVertices = sourceMesh.vertices; armBindPoses = sourceMesh.bindposes; armWeights = weights;
        bool[] arm = Array.ConvertAll(bones, IsArmBone);
        VisibleHands[] boneSides = Array.ConvertAll(bones, ForearmSide);
        // A vertex belongs to the side whose forearm and hand bones carry more of its weight, and
        // to no side when the two together carry under half. Example: 0.3 on a left forearm bone
        // and 0.3 on a right hand bone total 0.6, and the tie goes to Right.
        VisibleHands SelectedHand(BoneWeight weight)
        {
            float Total(VisibleHands side)
            {
                float Selected(int index, float amount) => amount > 0f && boneSides[index] == side ? amount : 0f;
                return Selected(weight.boneIndex0, weight.weight0) + Selected(weight.boneIndex1, weight.weight1) +
                    Selected(weight.boneIndex2, weight.weight2) + Selected(weight.boneIndex3, weight.weight3);
            }
            float leftTotal = Total(VisibleHands.Left), rightTotal = Total(VisibleHands.Right);
            if (leftTotal + rightTotal < 0.5f) return VisibleHands.None;
            return leftTotal > rightTotal ? VisibleHands.Left : VisibleHands.Right;
        }
        vertexHands = Array.ConvertAll(weights, SelectedHand);
        // Only vertices given a side are kept, so the trimmed mesh holds just the lower arms.
        bool[] visible = Array.ConvertAll(vertexHands, side => side != VisibleHands.None);
        armMesh = BuildArmMesh(arm, weights, visible, "Native first-person arms");
        shoulderedArmMesh = BuildArmMesh(arm, weights, visible, "Native first-person shouldered arms", true);
        // Computed once from the ordinary arm mesh; the shouldered mesh is trimmed with the same
        // flags.
        sleeveEdge = FindSleeveEdge(armMesh);
        handTriangles = new int[4][][];
        // A triangle enters a one-side list only if all three of its corners belong to that side;
        // the Both list keeps the trimmed triangles as they are.
        foreach (VisibleHands mask in new[] { VisibleHands.Left, VisibleHands.Right, VisibleHands.Both })
        {
            int[][] groups = new int[armMesh.subMeshCount][];
            for (int i = 0; i < groups.Length; i++)
            {
                int[] source = armMesh.GetTriangles(i);
                if (mask == VisibleHands.Both) groups[i] = source;
                else
                {
                    List<int> kept = new();
                    for (int j = 0; j < source.Length; j += 3)
                        if ((vertexHands[source[j]] & vertexHands[source[j + 1]] & vertexHands[source[j + 2]] & mask) != 0)
                        { kept.Add(source[j]); kept.Add(source[j + 1]); kept.Add(source[j + 2]); }
                    groups[i] = kept.ToArray();
                }
            }
            handTriangles[(int)mask] = groups;
        }

        GameObject owner = new("Native first-person body") { layer = layer }; owner.transform.SetParent(parent, false);
        view = owner.AddComponent<SkinnedMeshRenderer>(); view.sharedMesh = armMesh; displayedHands = VisibleHands.Both;
        // The view starts on the live rig; Update swaps it to proxy bones when needed.
        view.rootBone = body.rootBone; view.bones = bones; liveRoot = body.rootBone; liveBones = bones;
        view.localBounds = new Bounds(Vector3.zero, Vector3.one * 4f);
        view.updateWhenOffscreen = true;
        view.quality = body.quality; view.sharedMaterials = body.sharedMaterials; view.shadowCastingMode = ShadowCastingMode.Off;
    }

    void SetHands(Mesh mesh, VisibleHands hands)
    {
        // Showing no hands disables the renderer rather than emptying the mesh.
        view.enabled = hands != VisibleHands.None;
        if (!view.enabled || (view.sharedMesh == mesh && displayedHands == hands)) return;
        int[][] groups = handTriangles[(int)hands];
        // Triangles are written into the given mesh instance itself, without recalculating bounds.
        for (int i = 0; i < groups.Length; i++) mesh.SetTriangles(groups[i], i, false);
        view.sharedMesh = mesh; displayedHands = hands;
    }

    // Copies the body mesh and trims it to the visible arm vertices; the shouldered copy keeps only
    // arm-bone weights on those vertices.
    Mesh BuildArmMesh(bool[] bones, BoneWeight[] weights, bool[] visible, string name, bool isolateWeights = false)
    {
        Mesh mesh = UnityEngine.Object.Instantiate(sourceMesh); mesh.name = name;
        if (isolateWeights)
        {
            // A copy is edited so that armWeights keeps the full body weights.
            BoneWeight[] shoulder = (BoneWeight[])weights.Clone();
            for (int i = 0; i < shoulder.Length; i++) if (visible[i])
            {
                BoneWeight weight = shoulder[i];
                // Non-arm influences are dropped and the rest rescaled to sum to 1: 0.6 on a
                // forearm and 0.4 on the spine become 1.0 on the forearm.
                float first = SelectedWeight(bones, weight.boneIndex0, weight.weight0), second = SelectedWeight(bones, weight.boneIndex1, weight.weight1),
                    third = SelectedWeight(bones, weight.boneIndex2, weight.weight2), fourth = SelectedWeight(bones, weight.boneIndex3, weight.weight3);
                float total = first + second + third + fourth;
                shoulder[i] = new BoneWeight
                {
                    boneIndex0 = weight.boneIndex0, weight0 = first / total,
                    boneIndex1 = weight.boneIndex1, weight1 = second / total,
                    boneIndex2 = weight.boneIndex2, weight2 = third / total,
                    boneIndex3 = weight.boneIndex3, weight3 = fourth / total
                };
            }
            mesh.boneWeights = shoulder; shoulderedWeights = shoulder;
        }
        MeshCutCaps.Trim(sourceMesh, mesh, visible, false);
        return mesh;
    }

    // Vertices kept in the trimmed mesh that belong to a source triangle which was cut away.
    int[] FindSleeveEdge(Mesh trimmed)
    {
        HashSet<int> edge = new();
        for (int i = 0; i < sourceMesh.subMeshCount; i++)
        {
            // kept is the set of vertex indices the trimmed submesh still uses; a source triangle
            // missing any corner from it was cut, and its surviving corners lie on the edge.
            HashSet<int> kept = new(trimmed.GetTriangles(i)); int[] source = sourceMesh.GetTriangles(i);
            for (int t = 0; t < source.Length; t += 3)
                if (!kept.Contains(source[t]) || !kept.Contains(source[t + 1]) || !kept.Contains(source[t + 2]))
                    for (int corner = 0; corner < 3; corner++) if (kept.Contains(source[t + corner])) edge.Add(source[t + corner]);
        }
        int[] result = new int[edge.Count]; edge.CopyTo(result); return result;
    }

    static float SelectedWeight(bool[] bones, int bone, float amount)
    {
        return amount > 0f && bone < bones.Length && bones[bone] ? amount : 0f;
    }

    static VisibleHands ForearmSide(Transform bone)
    {
        // Walks from the bone up through its ancestors; the first forearm or hand name that starts
        // with Left or Right decides the side, and a matching name without a side prefix is passed
        // over. Example: a finger bone under LeftHand resolves to Left.
        for (Transform current = bone; current; current = current.parent)
        {
            string name = current.name;
            if (name.IndexOf("forearm", StringComparison.OrdinalIgnoreCase) < 0 && name.IndexOf("hand", StringComparison.OrdinalIgnoreCase) < 0)
                continue;
            if (name.StartsWith("Left", StringComparison.OrdinalIgnoreCase)) return VisibleHands.Left;
            if (name.StartsWith("Right", StringComparison.OrdinalIgnoreCase)) return VisibleHands.Right;
        }
        return VisibleHands.None;
    }

    static bool IsArmBone(Transform bone)
    {
        // A bone counts if it or any ancestor names a hand or an arm; a name containing armature
        // does not count through arm, so a root called Armature does not mark the whole skeleton.
        for (Transform current = bone; current; current = current.parent)
        {
            string name = current.name;
            if (name.IndexOf("hand", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("arm", StringComparison.OrdinalIgnoreCase) >= 0 && name.IndexOf("armature", StringComparison.OrdinalIgnoreCase) < 0)
                return true;
        }
        return false;
    }

    internal void Dispose() { left.Dispose(); right.Dispose(); ClearBody(); }
    void ClearBody()
    {
        haveReadyPose = false; haveSettledReadyPose = false; reloadDip = 0f;
        // Proxy bones are destroyed with their root and created again on the next sample.
        if (readyRoot) { UnityEngine.Object.Destroy(readyRoot.gameObject); readyRoot = null; readyBones = null; readyBonePose = null; }
        usingProxyBones = false; sleeveEdge = null; vertexHands = null; handTriangles = null;
        if (!view) return;
        // The object is deactivated first because Destroy only takes effect at the end of the
        // frame.
        view.gameObject.SetActive(false); UnityEngine.Object.Destroy(armMesh); UnityEngine.Object.Destroy(shoulderedArmMesh);
        UnityEngine.Object.Destroy(view.gameObject); view = null;
    }

    // Maps world poses into the view's local space, moving the sampled grip to its ready position.
    readonly struct ReadyPose
    {
        readonly Transform camera; readonly Quaternion turn; readonly Vector3 from, to;
        public ReadyPose(Transform camera, Quaternion turn, Vector3 from, Vector3 to) { this.camera = camera; this.turn = turn; this.from = from; this.to = to; }
        /// <summary>
        /// The offset from the sampled grip is turned and then placed at the target grip. Example
        /// with an identity turn: a point 0.1 above the grip ends up 0.1 above the ready grip.
        /// </summary>
        internal Vector3 Position(Vector3 world) => to + turn * (camera.InverseTransformPoint(world) - from);
        /// <summary>
        /// Converts the rotation to parent-local space and then applies the turn.
        /// </summary>
        internal Quaternion Rotation(Quaternion world) => turn * Quaternion.Inverse(camera.rotation) * world;
    }

    /// <summary>
    /// Clones of one held item's mesh renderers and torch particles, gathered under a root below
    /// the parent and matched to their sources each frame.
    /// </summary>
    sealed class HeldVisual
    {
        readonly Transform parent;
        readonly int layer;
        /// <summary>
        /// Vertices is null for skinned and unreadable meshes, which makes HeightAbove use the
        /// bounds instead.
        /// </summary>
        readonly List<(Renderer Source, Renderer View, Bounds MeshBounds, Vector3[] Vertices)> elements = new();
        readonly List<(ParticleSystem Source, ParticleSystem View)> effects = new();
        GameObject item, root;
        /// <summary>
        /// boltFrame is the source transform in whose local space the launch point is stored;
        /// boltFrameView is the clone of the renderer on that transform.
        /// </summary>
        Transform boltFrame;
        Vector3 boltLaunch;
        Renderer boltFrameView;
        /// <summary>
        /// Parent-space ready pose of the item root.
        /// </summary>
        Vector3 readyPosition;
        Quaternion readyRotation;

        public HeldVisual(Transform parent, int layer) { this.parent = parent; this.layer = layer; }

        /// <summary>
        /// Falls back to the parent's rotation, which makes the shouldered turn identity.
        /// </summary>
        internal Quaternion Rotation => item ? item.transform.rotation : parent.rotation;

        // The bolt launch point on the cloned frame, so the camera can keep the bolt exit in view.
        internal bool TryGetBoltLaunch(GameObject equipped, out Vector3 point)
        {
            // Answers only for the item asked about, and only while the frame's clone is shown.
            if (item == equipped && boltFrameView && boltFrameView.enabled)
            {
                // Going through the clone's transform makes the point follow any ready pose or
                // offset applied to the clone.
                point = boltFrameView.transform.TransformPoint(boltLaunch);
                return true;
            }
            point = default;
            return false;
        }

        // Whether a hand position lies outside the box around the crossbow's bolt frame.
        internal bool IsFreeCrossbowHand(Vector3 position)
        {
            if (!boltFrameView || !boltFrameView.enabled) return false;
            Vector3 local = boltFrameView.transform.InverseTransformPoint(position);
            // The box is in the frame's local units: 0.13 to either side, -0.18 to 0.15 vertically
            // and -0.47 to 0.43 along z.
            return Mathf.Abs(local.x) > 0.13f || local.y < -0.18f || local.y > 0.15f || local.z is < -0.47f or > 0.43f;
        }

        internal void Update(GameObject equipped, bool torch, MaterialPropertyBlock properties)
        {
            if (item != equipped)
            {
                // A new item rebuilds all clones; a null item leaves none.
                Dispose(); item = equipped; if (item) Build(item, torch);
            }
            foreach (var element in elements)
            {
                // A clone follows its source's enabled and active state, so hidden parts stay
                // hidden.
                element.View.enabled = element.Source && element.Source.enabled && element.Source.gameObject.activeInHierarchy;
                if (!element.View.enabled) continue;
                Transform source = element.Source.transform;
                // Clones take the source's world pose each frame, which undoes last frame's ready
                // pose and offsets.
                element.View.transform.SetPositionAndRotation(source.position, source.rotation);
                element.View.transform.localScale = source.lossyScale;
                element.Source.GetPropertyBlock(properties);
                element.View.SetPropertyBlock(properties);
                // Skinned clones share the source's bones, so only blend shapes need copying.
                if (element.Source is SkinnedMeshRenderer sourceSkin && element.View is SkinnedMeshRenderer target)
                    for (int i = 0; i < sourceSkin.sharedMesh.blendShapeCount; i++)
                        target.SetBlendShapeWeight(i, sourceSkin.GetBlendShapeWeight(i));
            }

            foreach (var effect in effects)
            {
                ParticleSystem source = effect.Source;
                // A clone runs only while its source is active and playing.
                bool visible = source && source.gameObject.activeInHierarchy && source.isPlaying;
                if (visible)
                {
                    effect.View.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
                    effect.View.transform.localScale = source.transform.lossyScale;
                }
                // Activation and Play(false) happen only on a change, so a running clone is not
                // restarted every frame.
                if (effect.View.gameObject.activeSelf != visible)
                {
                    effect.View.gameObject.SetActive(visible);
                    if (visible) effect.View.Play(false);
                }
            }
        }

        internal void RememberReadyPose(ReadyPose pose)
        {
            if (!item) return;
            readyPosition = pose.Position(item.transform.position);
            readyRotation = pose.Rotation(item.transform.rotation);
        }

        internal void UseReadyPose()
        {
            if (!item) return;
            Transform source = item.transform; Vector3 position = parent.TransformPoint(readyPosition);
            // A rigid transform from the live item root to its ready pose; applying it to each
            // clone keeps each clone's offset from the root.
            Quaternion turn = parent.rotation * readyRotation * Quaternion.Inverse(source.rotation);
            foreach (var element in elements)
            {
                Transform clone = element.View.transform;
                clone.SetPositionAndRotation(position + turn * (clone.position - source.position), turn * clone.rotation);
            }
        }

        // Positive values are how far an item extends above a downward view slope.  Readable meshes use
        // their vertices, others their bounds.
        internal float HeightAbove(float slope)
        {
            float required = float.NegativeInfinity;
            foreach (var element in elements)
            {
                if (!element.View.enabled) continue;
                // Combined matrix from clone-local space to parent-local space.
                Matrix4x4 map = parent.worldToLocalMatrix * element.View.transform.localToWorldMatrix;
                // Row y minus slope times row z, so normal·v + offset is y - slope·z in parent
                // space: the height above the line y = slope·z. Example: slope -0.5 and a
                // parent-space point (0, -0.2, 0.5) give -0.2 + 0.25 = 0.05.
                Vector3 normal = new(map.m10 - slope * map.m20, map.m11 - slope * map.m21, map.m12 - slope * map.m22);
                float offset = map.m13 - slope * map.m23;
                if (element.Vertices is { Length: > 0 } vertices)
                {
                    foreach (Vector3 vertex in vertices) required = Mathf.Max(required, offset + Vector3.Dot(normal, vertex));
                }
                else
                {
                    Vector3 extents = element.MeshBounds.extents;
                    // The box's reach along that direction, so center plus radius gives its
                    // highest corner.
                    float radius = Mathf.Abs(normal.x) * extents.x + Mathf.Abs(normal.y) * extents.y + Mathf.Abs(normal.z) * extents.z;
                    required = Mathf.Max(required, offset + Vector3.Dot(normal, element.MeshBounds.center) + radius);
                }
            }
            // Negative infinity when no clone is enabled.
            return required;
        }

        /// <summary>
        /// Smallest parent-space z over every enabled clone's bounds box, found as the center's z
        /// minus the box's reach along z; positive infinity when no clone is enabled.
        /// </summary>
        internal float NearestDepth()
        {
            float nearest = float.PositiveInfinity;
            foreach (var element in elements)
            {
                if (!element.View.enabled) continue;
                Matrix4x4 viewToLocal = parent.worldToLocalMatrix * element.View.transform.localToWorldMatrix;
                Vector3 extents = element.MeshBounds.extents;
                float center = viewToLocal.MultiplyPoint3x4(element.MeshBounds.center).z;
                float radius = Mathf.Abs(viewToLocal.m20) * extents.x + Mathf.Abs(viewToLocal.m21) * extents.y + Mathf.Abs(viewToLocal.m22) * extents.z;
                nearest = Mathf.Min(nearest, center - radius);
            }
            return nearest;
        }

        internal void Offset(Vector3 offset)
        {
            foreach (var element in elements) if (element.View.enabled) element.View.transform.position += offset;
        }

        /// <summary>
        /// intersectsCover receives a world center, half extents and a rotation; viewToWorld is
        /// added to each center so the content is tested where the view shift would put it.
        /// </summary>
        internal bool MeetsCover(Vector3 viewToWorld, float padding, Func<Vector3, Vector3, Quaternion, bool> intersectsCover)
        {
            // Test the combined bounds of all visible parts first; only if that hits, test each part's box.
            Bounds overall = new();
            bool found = false;
            foreach (var element in elements)
            {
                if (!element.View.enabled) continue;
                // Renderer bounds are world-space axis-aligned boxes, so this first test is
                // coarse.
                if (found) overall.Encapsulate(element.View.bounds);
                else overall = element.View.bounds;
                found = true;
            }
            Vector3 extra = Vector3.one * padding;
            if (!found || !intersectsCover(overall.center + viewToWorld, overall.extents + extra, Quaternion.identity)) return false;
            foreach (var element in elements)
            {
                if (!element.View.enabled) continue;
                Transform clone = element.View.transform; Vector3 lossy = clone.lossyScale;
                // The detailed test uses the mesh bounds scaled by the absolute lossy scale and
                // turned with the clone, giving a tighter oriented box.
                Vector3 scaled = Vector3.Scale(element.MeshBounds.extents, new Vector3(Mathf.Abs(lossy.x), Mathf.Abs(lossy.y), Mathf.Abs(lossy.z)));
                if (intersectsCover(clone.TransformPoint(element.MeshBounds.center) + viewToWorld, scaled + extra, clone.rotation)) return true;
            }
            return false;
        }

        void Build(GameObject equipped, bool torch)
        {
            // The root starts inactive and is activated only after every part has been added.
            root = new GameObject("Native equipment display") { layer = layer }; root.transform.SetParent(parent, false); root.SetActive(false);
            FindBoltLaunch(equipped.transform);
            // Inactive renderers are included, so parts that appear later already have clones.
            foreach (Renderer renderer in equipped.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is MeshRenderer && renderer.TryGetComponent(out MeshFilter filter) && filter.sharedMesh)
                {
                    GameObject part = NewPart(renderer.name); part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    // Vertices are read only from readable meshes; other meshes fall back to
                    // bounds.
                    Mesh partMesh = filter.sharedMesh; Add(renderer, part.AddComponent<MeshRenderer>(), partMesh.bounds, partMesh.isReadable ? partMesh.vertices : null);
                }
                else if (renderer is SkinnedMeshRenderer smr && smr.sharedMesh)
                {
                    GameObject part = NewPart(renderer.name); SkinnedMeshRenderer target = part.AddComponent<SkinnedMeshRenderer>();
                    // Shares the source's bones, so the clone is skinned by the live rig.
                    target.sharedMesh = smr.sharedMesh; target.bones = smr.bones; target.rootBone = smr.rootBone; target.localBounds = smr.localBounds;
                    Add(renderer, target, smr.localBounds);
                }
                else if (torch && renderer is ParticleSystemRenderer particle && IsStockTorchEffect(particle))
                    AddTorchEffect(particle);
            }
            root.SetActive(true);
        }

        void FindBoltLaunch(Transform equipped)
        {
            // Named launch points come first; otherwise the tip of a loaded bolt is used.
            Transform launch = Utils.FindChild(equipped, "Gunnr bolt launch") ?? Utils.FindChild(equipped, "Troll Hunter bolt tip");
            // The launch point's parent becomes the frame, and its local position becomes the
            // launch point.
            if (launch) { boltFrame = launch.parent; boltLaunch = launch.localPosition; return; }

            Transform loaded = Utils.FindChild(equipped, "Loaded bolt");
            // Used only when the bolt's parent name starts with the shown prefix and the bolt has
            // a mesh.
            if (loaded && loaded.parent.name.StartsWith("Field Artillery ", StringComparison.Ordinal) &&
                loaded.TryGetComponent(out MeshFilter meshFilter) && meshFilter.sharedMesh)
            {
                boltFrame = loaded.parent;
                // The launch point is the top of the bolt's mesh along the bolt's own up axis,
                // expressed in the frame's space. Example: a bounds max y of 0.3 at scale 1 puts
                // it 0.3 along the bolt's up from its pivot.
                boltLaunch = loaded.localPosition + loaded.localRotation * (Vector3.up * (meshFilter.sharedMesh.bounds.max.y * loaded.localScale.y));
            }
        }

        void AddTorchEffect(ParticleSystemRenderer source)
        {
            // Clone the particle object and strip everything except the particle system and its renderer.
            GameObject effect = UnityEngine.Object.Instantiate(source.gameObject, root.transform, false);
            effect.SetActive(false);
            effect.layer = layer;
            // DestroyImmediate is needed here: a deferred Destroy would not lower childCount, and
            // the loop would never end.
            while (effect.transform.childCount > 0)
                UnityEngine.Object.DestroyImmediate(effect.transform.GetChild(0).gameObject);
            foreach (Component component in effect.GetComponents<Component>())
            {
                // Only the Transform, ParticleSystem and ParticleSystemRenderer survive.
                if (component is not Transform && component is not ParticleSystem && component is not ParticleSystemRenderer)
                    UnityEngine.Object.DestroyImmediate(component);
            }

            ParticleSystem view = effect.GetComponent<ParticleSystem>();
            view.GetComponent<ParticleSystemRenderer>().forceRenderingOff = false;
            ParticleSystem.MainModule main = view.main;
            // With playOnAwake off, the clone starts only when Update plays it.
            main.playOnAwake = false;
            // A Custom simulation space is replaced with Local, so the clone simulates in its own
            // space.
            if (main.simulationSpace == ParticleSystemSimulationSpace.Custom) main.simulationSpace = ParticleSystemSimulationSpace.Local;
            effects.Add((source.GetComponent<ParticleSystem>(), view));
        }

        GameObject NewPart(string name) { GameObject go = new(name) { layer = layer }; go.transform.SetParent(root.transform, false); return go; }

        void Add(Renderer source, Renderer view, Bounds meshBounds, Vector3[] vertices = null)
        {
            view.sharedMaterials = source.sharedMaterials; view.shadowCastingMode = ShadowCastingMode.Off;
            // Records the clone of the bolt frame's renderer for the launch point and free-hand
            // tests.
            if (source.transform == boltFrame) boltFrameView = view;
            elements.Add((source, view, meshBounds, vertices));
        }

        internal void Dispose()
        {
            // The root is deactivated first because Destroy is deferred to the end of the frame;
            // clearing the lists stops Update from touching destroyed clones.
            if (root) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
            elements.Clear(); effects.Clear(); boltFrame = null; boltFrameView = null; item = null;
        }
    }
}
