/*
 * Replaces the third-person view with a first-person camera for one player and undoes every change
 * when disposed. The constructor takes over the world camera: it copies its post-processing
 * profile, lowers the near plane on each Update and adds a child overlay camera that renders only
 * a spare layer. That overlay draws the held items through EquipmentView, and a Camera.onPreCull
 * hook keeps each camera bound to its own layer. Each Update call works out eye height and the
 * state for seated, mounted, bed or sleeping. It then places the camera, eases the zoom and hides
 * the body renderers. It also drives the hand view and offsets it by sway through the overlay's
 * view matrix. AimFrom and AimProjectile send shots toward the crosshair point found by a ray from
 * the eye, so they rely on the state the latest Update left behind.
 */
using HarmonyLib;
using Solrenia.FieldArtillery;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.PostProcessing;
using UnityEngine;
using UnityEngine.Rendering;


namespace QuabeBex.FirstPerson
{ 
    internal sealed class FirstPersonRig : IDisposable
    {
        /// <summary>
        /// Applied to the world camera on every Update. EyePosition also uses it to size its
        /// clearance sphere from the near-plane frustum corner.
        /// </summary>
        private const float FirstPersonNearPlane = 0.028f;
        /// <summary>
        /// Seconds during which UpdateBedView keeps moving the bed eye after the player enters a
        /// bed or switches between sleeping and awake.
        /// </summary>
        private const float BedTransitionTime = 2.4f;
        internal static Action<Exception>? ReportFailure;
        /// <summary>
        /// Harmony field accessors read private state. The two hash fields are compared with
        /// HeldItemHash so the hands show only once the visuals match the items actually held.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightVisual = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftVisual = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, int> RightVisualHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> LeftVisualHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLeftItemHash");
        private static readonly AccessTools.FieldRef<Player, string> EmoteState = AccessTools.FieldRefAccess<Player, string>("m_emoteState");
        /// <summary>
        /// Geometry that the eye and held items must stay out of. Every sweep, cast and overlap for
        /// cover uses this mask.
        /// </summary>
        internal static readonly int Clearance = LayerMask.GetMask("Default", "Default_small", "piece", "piece_nonsolid", "static_solid", "terrain", "vehicle", "tree");
        /// <summary>
        /// Adds the character and hitbox layers, so the crosshair ray stops on creatures as well as
        /// on terrain and buildings.
        /// </summary>
        private static readonly int AimLayers = Clearance | LayerMask.GetMask("character", "character_net", "character_noenv", "hitbox", "tree");
        /// <summary>
        /// Sphere radius for the first eye sweep in EyePosition. A larger radius derived from the
        /// frustum is tried only if this sweep lands more than 12 cm from the target.
        /// </summary>
        private static readonly float EyeClearance = 0.095f;
        private readonly Camera worldCamera;
        /// <summary>
        /// Maps each renderer that HideBody has changed to the state it had before. HideBody and
        /// Dispose use it to put that state back.
        /// </summary>
        private readonly Dictionary<Renderer, RendererState> bodyRenderers = new();
        /// <summary>
        /// Scratch list of entries to drop, since bodyRenderers cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private readonly List<Renderer> detached = new();
        private readonly GameObject overlayRoot;
        private readonly Camera overlay;
        private readonly VisEquipment? equipment;
        private readonly Animator? animator;
        internal GameCamera GameCamera { get; }
        internal Player Player { get; }
        internal Vector2 ViewportCenter => worldCamera.pixelRect.center;
        /// <summary>
        /// Reflects the seated and bed flags from the latest Update call.
        /// </summary>
        internal bool ShowCrosshair => !inBed && !seated;
        /// <summary>
        /// Ratio of the tangents of half the current field of view and half the base one, clamped
        /// to 0..1. For a base of 65° zoomed to 40°: tan 20° / tan 32.5° ≈ 0.364 / 0.637 ≈ 0.57.
        /// </summary>
        internal float AimLookScale { get; private set; } = 1f;
        /// <summary>
        /// Holds the single bit of the spare layer found in the constructor. The overlay culls only
        /// this bit, and the world camera has it cleared.
        /// </summary>
        private readonly int originalMask;
        private readonly int equipmentMask;
        private readonly float originalNear;
        private readonly AudioListener? listener;
        private readonly Quaternion listenerRotation;
        private readonly AnimatorCullingMode originalAnimationCulling;
        private readonly EquipmentView? bodyView;
        private readonly RestingBodyView? restingBody;
        /// <summary>
        /// Delegate to the box overload of IntersectsCover, created once in the constructor and
        /// handed to EquipmentView.MeetsCover.
        /// </summary>
        private readonly Func<Vector3, Vector3, Quaternion, bool> boxIntersectsCover;
        /// <summary>
        /// Eye height above the player's origin in local space, measured once at construction.
        /// Crouch and mount targets are offsets from it.
        /// </summary>
        private readonly float standingHeight;
        private readonly Vector3 standingEyeOffset;
        private readonly Transform? headBone;
        /// <summary>
        /// Eye position in head-bone space, sampled only in an unattached standing pose. hasHeadEye
        /// is set only when the bone lies within 0.26 of the eye point, and UpdateBedView uses the
        /// pair only for a bed seat.
        /// </summary>
        private readonly Vector3 eyeFromHead;
        private readonly bool hasHeadEye;
        private readonly PostProcessingBehaviour? processing;
        private readonly PostProcessingProfile? nativeProfile;
        private readonly PostProcessingProfile? firstPersonProfile;
        private readonly Behaviour? depthOfField;
        /// <summary>
        /// Pre-aim states of depth of field and chromatic aberration, captured on the first zoomed
        /// frame so they can be put back afterwards.
        /// </summary>
        private bool aimingEffectsSuppressed;
        private bool depthOfFieldBeforeAim;
        private bool chromaticAberrationBeforeAim;
        private float eyeHeight;
        private float eyeVelocity;
        private bool seated;
        private bool inBed;
        private bool sleeping;
        private Transform? bedAttachment;
        /// <summary>
        /// Bed eye in the support's local space, so the view follows the bed if the support moves.
        /// </summary>
        private Vector3 bedEye;
        private Vector3 bedEyeVelocity;
        private Vector3 bedFacing;
        private float bedSettleTime;
        private Transform? seatedAttachment;
        private Transform? supportingFurniture;
        /// <summary>
        /// Head position in the seat's local space. It is re-sampled only while seatedSettleTime is
        /// positive and then held fixed.
        /// </summary>
        private Vector3 seatedLocalHead;
        private float seatedSettleTime;
        private Vector3 seatedHeadOffset;
        private Vector3 seatedHeadVelocity;
        private Vector3 mountedSightOffset;
        /// <summary>
        /// Zero means not yet set. The first Update starts it at the base field of view.
        /// </summary>
        private float currentFov;
        private Vector2 equipmentOffset;
        private Vector2 equipmentOffsetVelocity;
        /// <summary>
        /// Hysteresis flag: once set, the cover checks use a longer reach and a larger margin,
        /// which stops flicker at the edge.
        /// </summary>
        private bool equipmentObstructed;
        /// <summary>
        /// Eases from 0 to 1 while the held items are obstructed. It scales how far they drop out
        /// of the way.
        /// </summary>
        private float coverTuck;
        /// <summary>
        /// Preallocated hit buffers. When a query fills one, the code repeats the query with the
        /// allocating version so no hit is lost.
        /// </summary>
        private readonly RaycastHit[] aimHits = new RaycastHit[24];
        private readonly RaycastHit[] coverHits = new RaycastHit[16];
        private readonly Collider[] coverOverlaps = new Collider[16];
        /// <summary>
        /// Stride phase in radians and smoothed sway strength, both kept across frames by
        /// EquipmentSway.
        /// </summary>
        private float stridePhase;
        private float swayStrength;
        private readonly List<Renderer> scan = new();

        /// <summary>
        /// Returns a unit direction from the muzzle to the crosshair point, skipping colliders
        /// under ignored. If the point lies no more than 0.02 ahead of the muzzle along the view,
        /// for example when a wall touches the eye, it returns the plain look direction instead.
        /// </summary>
        internal Vector3 AimFrom(Vector3 muzzle, Transform? ignored = null)
        {
            Vector3 eye = EyePosition(), forward = Player.GetLookDir().normalized;
            Vector3 target = CrosshairPoint(eye, forward, ignored);
            Vector3 direction = target - muzzle;
            return Vector3.Dot(direction, forward) <= 0.02f ? forward : direction.normalized;
        }

        // The player's own colliders do not block the crosshair ray.
        private Vector3 CrosshairPoint(Vector3 eye, Vector3 forward, Transform? ignored = null)
        {
            float range = 120f;
            // Non-alloc results come unordered and cut off at 24. A full buffer may have dropped
            // the nearest hit, so RaycastAll runs again and hitCount takes its length.
            int hitCount = Physics.RaycastNonAlloc(eye, forward, aimHits, range, AimLayers, QueryTriggerInteraction.Ignore);
            var hits = hitCount < aimHits.Length
                ? aimHits
                : Physics.RaycastAll(eye, forward, range, AimLayers, QueryTriggerInteraction.Ignore);
            if (hits != aimHits) hitCount = hits.Length;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = hits[i];
                if (hit.distance >= range) continue;
                if (hit.collider.transform.IsChildOf(Player.transform)) continue;
                if (ignored && hit.collider.transform.IsChildOf(ignored)) continue;
                range = hit.distance;
            }
            return eye + forward * range;
        }

        /// <summary>
        /// Changes muzzle and aim in place. The muzzle moves to the drawn launch point if possible,
        /// then is pulled back behind any geometry between eye and muzzle. The shot then aims at
        /// the crosshair, or falls back to eye and forward if the target is not ahead of the
        /// muzzle.
        /// </summary>
        internal void AimProjectile(ref Vector3 muzzle, ref Vector3 aim)
        {
            Vector3 eye = EyePosition(), forward = Player.GetLookDir().normalized;
            Vector3 target = CrosshairPoint(eye, forward);
            if (TryGetBoltSpawn(eye, forward, target, out Vector3 spawn)) muzzle = spawn;
            Vector3 travel = muzzle - eye;
            // 0.0025 is 0.05², so the cover check runs only when the muzzle is more than 5 cm from
            // the eye. The muzzle stops 2.5 cm short of the hit.
            if (travel.sqrMagnitude > 0.0025f
                && Physics.SphereCast(eye, 0.018f, travel.normalized, out RaycastHit cover, travel.magnitude, Clearance, QueryTriggerInteraction.Ignore))
                muzzle = eye + travel.normalized * Mathf.Max(0f, cover.distance - 0.025f);
            Vector3 fallback = target - muzzle;
            if (Vector3.Dot(fallback, forward) <= 0.02f)
            {
                muzzle = eye;
                aim = forward;
            }
            else aim = fallback.normalized;
        }

        /// <summary>
        /// Maps the weapon's launch point as drawn by the overlay camera onto the world view. It
        /// projects the point to the overlay viewport, casts the world camera's ray through that
        /// viewport point, and places the spawn at a matching depth along it. It returns false when
        /// the overlay is off, there is no equipment or launch point, the point is behind the near
        /// plane, or the range is 0.08 or less.
        /// </summary>
        private bool TryGetBoltSpawn(Vector3 eye, Vector3 forward, Vector3 target, out Vector3 spawn)
        {
            spawn = default;
            if (!overlay.enabled || !equipment) return false;
            // Uses the right-hand visual if there is one, otherwise the left.
            GameObject item = RightVisual(equipment) ? RightVisual(equipment) : LeftVisual(equipment);
            if (!bodyView!.TryGetBoltLaunch(item, out Vector3 overlayLocal)) return false;
            Vector3 view = overlay.worldToCameraMatrix.MultiplyPoint3x4(overlayLocal);
            if (-view.z <= overlay.nearClipPlane) return false;
            Vector4 clip = overlay.projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            // Perspective divide, then clip x and y from -1..1 mapped to viewport 0..1.
            Vector3 viewport = new(0.5f + 0.5f * clip.x / clip.w, 0.5f + 0.5f * clip.y / clip.w);
            Ray visual = worldCamera.ViewportPointToRay(viewport);
            // Depth is capped at 80% of the crosshair's depth so the spawn stays in front of the
            // target. Dividing by the cosine between ray and camera forward turns depth into
            // distance along the ray: depth 0.6 at cosine 0.95 gives 0.632.
            float cameraRange = Mathf.Min(-view.z, Vector3.Dot(target - eye, forward) * 0.8f);
            if (cameraRange <= 0.08f) return false;
            float distance = cameraRange / Vector3.Dot(visual.direction, worldCamera.transform.forward);
            int coverCount = Physics.SphereCastNonAlloc(
                eye, 0.018f, visual.direction, coverHits, distance, AimLayers, QueryTriggerInteraction.Ignore);
            if (coverCount == coverHits.Length) return false; // do not pick among unknown hits
            for (int i = 0; i < coverCount; i++)
            {
                if (!coverHits[i].collider.transform.IsChildOf(Player.transform))
                    distance = Mathf.Min(distance, coverHits[i].distance - 0.025f);
            }
            if (distance <= 0.08f) return false;
            spawn = eye + visual.direction * distance;
            return true;
        }

        /// <summary>
        /// The order of setup matters: originals are cached before anything changes, the profile is
        /// swapped for a private copy, and the spare layer must exist before the overlay is built
        /// on it. Throws if every layer from 8 to 31 has a name.
        /// </summary>
        internal FirstPersonRig(GameCamera gameCamera, Player player)
        {
            boxIntersectsCover = IntersectsCover;
            GameCamera = gameCamera;
            Player = player;
            worldCamera = gameCamera.GetComponent<Camera>();
            originalMask = worldCamera.cullingMask;
            originalNear = worldCamera.nearClipPlane;
            processing = worldCamera.GetComponent<PostProcessingBehaviour>();
            CameraEffects cameraEffects = worldCamera.GetComponent<CameraEffects>();
            if (cameraEffects) depthOfField = AccessTools.Field(typeof(CameraEffects), "m_dof")?.GetValue(cameraEffects) as Behaviour;
            if (processing && processing.profile)
            {
                nativeProfile = processing.profile;
                // Effects are changed only on this hidden copy, and Dispose puts the native
                // profile back.
                firstPersonProfile = UnityEngine.Object.Instantiate(nativeProfile);
                firstPersonProfile.hideFlags = HideFlags.HideAndDontSave;
                processing.profile = firstPersonProfile;
                ClearTurnBlur();
            }
            listener = gameCamera.GetComponentInChildren<AudioListener>();
            if (listener) listenerRotation = listener.transform.localRotation;
            equipment = player.GetComponent<VisEquipment>();
            animator = player.GetComponentInChildren<Animator>();
            if (animator)
            {
                originalAnimationCulling = animator.cullingMode;
                // AlwaysAnimate keeps the skeleton updating even though the body renderers are
                // hidden, which the head, hip and hand transforms read later depend on.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
            // The eye point is converted into the player's local space. Its height becomes
            // standingHeight and its horizontal part becomes the standing eye offset.
            Vector3 localEye = player.transform.InverseTransformPoint(player.GetEyePoint());
            standingHeight = localEye.y;
            standingEyeOffset = Vector3.ProjectOnPlane(localEye, Vector3.up);
            headBone = animator ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
            if (headBone && !player.IsAttached() && !player.IsCrouching() && !player.IsSitting())
            {
                eyeFromHead = headBone.InverseTransformPoint(player.GetEyePoint());
                hasHeadEye = Vector3.Distance(headBone.position, player.GetEyePoint()) < 0.26f;
            }
            eyeHeight = standingHeight;
            equipmentOffset = PreferredEquipmentOffset();
            int equipmentLayer = 31;
            // Use the highest unused Unity layer.
            while (equipmentLayer >= 8 && LayerMask.LayerToName(equipmentLayer).Length > 0) --equipmentLayer;
            if (equipmentLayer < 8) throw new InvalidOperationException("First person needs an unused Unity render layer.");
            equipmentMask = 1 << equipmentLayer;
            overlayRoot = new GameObject("First-person viewmodel camera");
            overlayRoot.layer = equipmentLayer;
            overlayRoot.transform.SetParent(worldCamera.transform, false);
            overlay = overlayRoot.AddComponent<Camera>();
            // CopyFrom is followed by overrides: clearing only depth lets the overlay draw on top
            // of the finished world image, and depth + 1 makes it render after the world camera.
            overlay.CopyFrom(worldCamera);
            overlay.clearFlags = CameraClearFlags.Depth;
            overlay.cullingMask = equipmentMask;
            overlay.depth = worldCamera.depth + 1f;
            overlay.depthTextureMode = DepthTextureMode.None;
            overlay.useOcclusionCulling = false;
            overlay.stereoTargetEye = StereoTargetEyeMask.None;
            bodyView = new EquipmentView(overlay.transform, equipmentLayer);
            restingBody = new RestingBodyView(player);
            // Applied once now, then again before every camera culls.
            IsolateRenderLayers(worldCamera);
            Camera.onPreCull += IsolateRenderLayers;
        }

        // Bind each camera to its assigned layer before it culls this frame.
        private void IsolateRenderLayers(Camera camera)
        {
            // Runs for every camera in the scene. Only the world camera and the overlay are
            // touched: the world camera loses the spare layer bit, and the overlay is held to
            // exactly that bit.
            if (camera == worldCamera && (camera.cullingMask & equipmentMask) != 0)
                camera.cullingMask &= ~equipmentMask;
            else if (camera == overlay && camera.cullingMask != equipmentMask)
                camera.cullingMask = equipmentMask;
        }

        /// <summary>
        /// Per-frame driver; the aim methods read the eye state it leaves. targetFov is the desired
        /// zoom and fieldOfView the base. showEquipment and downed come from the caller.
        /// </summary>
        internal void Update(float dt, float fieldOfView, float targetFov, bool showEquipment, bool downed)
        {
            // Re-applied on every call, so the copied profile keeps motion blur and TAA off.
            ClearTurnBlur();
            // Drops last frame's sway translation so the overlay's view matrix follows its
            // transform again before the new offset is applied.
            overlay.ResetWorldToCameraMatrix();
            Transform? attachment = Player.GetAttachPoint();
            IDoodadController? controller = Player.GetDoodadController();
            bool mountedGun = controller is Component c && MountedWeaponAim.IsGun(c);
            var aimOffset = mountedGun ? MountedWeaponAim.SightOffset((Component)controller!) : default;
            float targetHeight;
            // Height targets relative to standing: attached to a gun is +0.08 plus the sight
            // height, other attachments are −0.37 and crouching is −0.38. With a standing height
            // of 1.6, crouching aims for 1.22.
            if (attachment)
                targetHeight = standingHeight + (mountedGun ? 0.08f + aimOffset.Height : -0.37f);
            else if (Player.IsCrouching())
                targetHeight = standingHeight - 0.38f;
            else
                targetHeight = standingHeight;
            // Previous frame's flags, used to detect entering a seat or bed and changes in sleep.
            bool wasSeated = seated, wasInBed = inBed, wasSleeping = sleeping;
            // Downed counts as sleeping and sleeping counts as in bed. Seated requires no doodad
            // controller and no bed, plus an attachment or the sit emote.
            sleeping = Player.IsSleeping() || downed;
            inBed = Player.InBed() || sleeping;
            seated = controller == null && !inBed && (attachment || EmoteState(Player) == "sit");
            var bodyMode = inBed ? BodyViewMode.Bed
                : seated ? BodyViewMode.Seated
                : Player.InDodge() ? BodyViewMode.Hidden
                : BodyViewMode.Standing;
            restingBody!.Show(bodyMode);
            Vector3 seatedHead = Vector3.zero;
            if (seated)
            {
                // A new seat or a new attach point restarts the settle window: 1.45 s when
                // attached, 2.55 s for the sit emote.
                if (!wasSeated || attachment != seatedAttachment)
                {
                    seatedAttachment = attachment;
                    supportingFurniture = attachment ? attachment.GetComponentInParent<Piece>()?.transform : null;
                    seatedSettleTime = attachment ? 1.45f : 2.55f;
                }
                Transform baseTransform = attachment ? attachment : Player.transform;
                if (seatedSettleTime > 0f)
                {
                    // While settling, the head is re-sampled in the base's local space. Afterwards
                    // the stored value is kept, so the seated eye does not follow the idle
                    // animation.
                    seatedLocalHead = baseTransform.InverseTransformPoint(Player.GetHeadPoint());
                    seatedSettleTime -= dt;
                }
                Vector3 offset = baseTransform.TransformVector(seatedLocalHead);
                // Eye height is the head height plus 0.055, clamped to 0.3..1.72. A head offset of
                // 1.0 gives 1.055. The horizontal part moves the eye sideways to the head.
                targetHeight = Mathf.Clamp(offset.y + 0.055f, 0.3f, 1.72f);
                seatedHead = Vector3.ProjectOnPlane(offset, Vector3.up);
            }
            else supportingFurniture = null;
            // When not seated, the target is zero, so the sideways offset eases back out over
            // about 0.12 s.
            seatedHeadOffset = Vector3.SmoothDamp(seatedHeadOffset, seatedHead, ref seatedHeadVelocity, 0.12f, float.PositiveInfinity, dt);
            Component? mountedWeapon = mountedGun ? controller!.GetControlledComponent() : null;
            // Shifts the eye sideways along the gun's flattened right axis by the sight's lateral
            // offset. The shift is only applied while attached.
            mountedSightOffset = attachment && mountedWeapon
                ? Vector3.ProjectOnPlane(mountedWeapon.transform.right, Vector3.up).normalized * aimOffset.Lateral
                : Vector3.zero;
            eyeHeight = Mathf.SmoothDamp(eyeHeight, targetHeight, ref eyeVelocity, 0.08f, float.PositiveInfinity, dt);
            equipmentOffset = Vector2.SmoothDamp(equipmentOffset, PreferredEquipmentOffset(), ref equipmentOffsetVelocity, 0.08f, float.PositiveInfinity, dt);
            Vector3 eye = EyePosition();
            Vector3 lookDirection = Player.GetLookDir();
            // A near-zero look vector cannot feed LookRotation, so the body's forward is used.
            if (lookDirection.sqrMagnitude < 0.01f) lookDirection = Player.transform.forward;
            if (inBed)
            {
                Transform support = attachment ? attachment : Player.transform;
                bool enteredBed = !wasInBed || support != bedAttachment;
                // Switching between sleeping and awake without leaving the bed restarts the settle
                // timer so the eye moves to the new pose.
                if (!enteredBed && sleeping != wasSleeping) bedSettleTime = BedTransitionTime;
                UpdateBedView(support, attachment, enteredBed, dt);
                eye = support.TransformPoint(bedEye);
                // Faces along the stored bed direction, tilted up 0.25 when asleep and down 0.06
                // when awake. LookRotation does not need a unit vector.
                lookDirection = Vector3.ProjectOnPlane(support.TransformDirection(bedFacing), Vector3.up).normalized
                    + Vector3.up * (sleeping ? 0.25f : -0.06f);
            }
            worldCamera.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(lookDirection, Vector3.up));
            // Zero means uninitialised, so the first call starts at the base field of view.
            if (currentFov <= 0f) currentFov = fieldOfView;
            // Moves at 185° per second. Going from 65° to 40° takes 25 / 185 ≈ 0.14 s.
            currentFov = Mathf.MoveTowards(currentFov, targetFov, 185f * dt);
            // Effects stay suppressed while the zoom target is below base or the view has not yet
            // returned to it.
            SuppressAimingEffects(targetFov < fieldOfView || currentFov < fieldOfView - 0.01f);
            worldCamera.fieldOfView = currentFov;
            AimLookScale = Mathf.Clamp01(
                Mathf.Tan(currentFov * Mathf.Deg2Rad * 0.5f)
                / Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f));
            worldCamera.nearClipPlane = FirstPersonNearPlane;
            if (GameCamera.m_skyCamera) GameCamera.m_skyCamera.fieldOfView = currentFov;
            // x is the sideways offset and y the forward offset, turned by the look yaw into world
            // space.
            Vector3 viewmodelOffset = Player.GetLookYaw() * new Vector3(equipmentOffset.x, 0f, equipmentOffset.y);
            // The sweep stops the overlay short of geometry. If it is shortened by more than 5 cm,
            // that later counts as compressed.
            overlayRoot.transform.position = SweepEye(eye, viewmodelOffset, 0.055f);
            if (overlay.rect != worldCamera.rect) overlay.rect = worldCamera.rect;
            if (overlay.aspect != worldCamera.aspect) overlay.aspect = worldCamera.aspect;
            if (overlay.targetDisplay != worldCamera.targetDisplay) overlay.targetDisplay = worldCamera.targetDisplay;
            // The overlay keeps the base field of view, so held items keep their screen size while
            // the world view zooms.
            overlay.fieldOfView = fieldOfView;
            overlay.nearClipPlane = worldCamera.nearClipPlane;
            overlay.farClipPlane = worldCamera.farClipPlane;
            bool usingDoodad = Player.GetDoodadController() != null || attachment;
            // Hands show only when requested, with no doodad or attachment, not seated or in bed,
            // and only once both visual hashes equal the held items' hashes.
            bool showHands = showEquipment && !usingDoodad && !(seated || inBed) && equipment
                && RightVisualHash(equipment) == HeldItemHash(Player.RightItem)
                && LeftVisualHash(equipment) == HeldItemHash(Player.LeftItem);
            // Computed even when hands are hidden, so sway strength decays to zero and stays
            // continuous when they reappear.
            Vector3 swayOffset = EquipmentSway(dt, showHands, targetFov < fieldOfView);
            GameObject? leftItem = equipment ? LeftVisual(equipment) : null;
            GameObject? rightItem = equipment ? RightVisual(equipment) : null;
            bool torchOnLeft = IsTorch(Player.LeftItem);
            bool torchOnRight = IsTorch(Player.RightItem);
            HideBody(torchOnLeft ? leftItem : null, torchOnRight ? rightItem : null);
            if (showHands)
            {
                // Longer reach once obstructed, so a tuck does not release at the same distance
                // that triggered it.
                float coverReach = equipmentObstructed ? 0.32f : 0.27f;
                // Compressed means the eye sphere overlaps cover, a short cast ahead hits
                // something, or the overlay sweep moved more than 5 cm (0.0025 = 0.05²).
                bool compressed = IntersectsCover(eye, 0.075f)
                    || CastCover(eye, 0.075f, lookDirection, coverReach, out _)
                    || (overlayRoot.transform.position - eye - viewmodelOffset).sqrMagnitude > 0.0025f;
                ItemDrop.ItemData? currentWeapon = Player.GetCurrentWeapon();
                Attack attack = currentWeapon?.m_shared.m_attack;
                // Projectile-weapon flags: bows with draw, weapons that need a reload, and running
                // or airborne. handling is true for a reload of this very weapon or, for
                // other projectile weapons, while drawing or in a minor action.
                bool projectileWeapon = attack != null && attack.m_attackType == Attack.AttackType.Projectile && !Player.IsSwimming() && !Player.InDodge();
                bool drawBow = projectileWeapon && attack.m_bowDraw && currentWeapon.m_shared.m_skillType == Skills.SkillType.Bows;
                bool reloadWeapon = projectileWeapon && attack.m_requiresReload;
                bool runningOrAirborne = projectileWeapon && (!Player.IsOnGround() || Player.IsRunning());
                bool minorAction = Player.InMinorAction();
                Player.GetActionProgress(out _, out _, out Player.MinorActionData reloadAction);
                bool reloading = reloadWeapon && reloadAction != null
                    && reloadAction.m_type == Player.MinorActionData.ActionType.Reload && ReferenceEquals(reloadAction.m_item, currentWeapon);
                bool drawing = Player.IsDrawingBow();
                bool handling = reloadWeapon ? reloading : drawing || minorAction;
                bool ready = projectileWeapon && !drawBow && (runningOrAirborne || !handling);
                // Two-handed weapons and action poses keep both wrists in frame.
                VisibleHands wristsInFrame = (leftItem ? VisibleHands.Left : 0) | (rightItem ? VisibleHands.Right : 0);
                // Bow-draw weapons count as raised while drawing or attacking; other weapons count
                // as raised when two-handed.
                bool raisedWeapon = attack != null && attack.m_bowDraw
                    ? drawing || Player.InAttack()
                    : currentWeapon?.IsTwoHanded() ?? false;
                // Swimming shows both hands. With no hand visuals an attack shows both, otherwise
                // a raised weapon does.
                if (Player.IsSwimming() || (wristsInFrame == 0 ? Player.InAttack() : raisedWeapon))
                    wristsInFrame = VisibleHands.Both;
                // Only projectile weapons get an offhand: the left hand when only a left visual
                // exists, otherwise the right.
                Transform? offhand = projectileWeapon
                    ? (leftItem && !rightItem ? equipment!.m_leftHand : equipment!.m_rightHand)
                    : null;
                bodyView!.Update(equipment!.m_bodyModel, leftItem, rightItem, torchOnLeft, torchOnRight, overlay, offhand,
                    ready, projectileWeapon && !drawBow && !Player.InAttack() && (reloadWeapon ? reloadAction == null : !runningOrAirborne),
                    reloadWeapon, projectileWeapon && !attack.m_bowDraw,
                    reloading, wristsInFrame);
                if (drawBow && offhand)
                    bodyView.FrameBow(overlay, offhand, ref swayOffset);
                if (Player.InAttack() && !projectileWeapon && !Player.IsSwimming())
                    bodyView.FrameMelee(overlay, ref swayOffset);
                // Ramps from 0 to 1 as the view pitches down, with -y going from 0.57 to 0.87
                // (about 35° to 60° below level). As it rises, the held items drop by up to the
                // sleeve clearance.
                float lookDown = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.57f, 0.87f, -lookDirection.normalized.y));
                if (!drawBow && lookDown > 0f)
                {
                    float sleeveClearance = bodyView.SleeveClearance(overlay, swayOffset.x, -swayOffset.z, VisibleHands.Both);
                    if (sleeveClearance > 0f) swayOffset.y = Mathf.Min(swayOffset.y, -sleeveClearance * lookDown);
                }
                // The z component is negated because camera space looks down −z. The margin grows
                // from 0.012 to 0.035 once obstructed.
                equipmentObstructed = compressed
                    || bodyView.MeetsCover(eye - overlay.transform.position + overlay.transform.TransformVector(new Vector3(swayOffset.x, swayOffset.y, -swayOffset.z)),
                        equipmentObstructed ? 0.035f : 0.012f, boxIntersectsCover);
            }
            else equipmentObstructed = false;
            // Tucks in at 10 per second (full in 0.1 s) and releases at 7 per second (about 0.14
            // s).
            coverTuck = Mathf.MoveTowards(coverTuck, equipmentObstructed ? 1f : 0f, dt * (equipmentObstructed ? 10f : 7f));
            // This also gates TryGetBoltSpawn, which needs the overlay to be enabled.
            overlay.enabled = showHands;
            if (overlay.enabled)
            {
                if (coverTuck > 0f)
                {
                    const float coverDrop = 0.1f;
                    // Drops by up to 0.1 scaled by coverTuck, but never further than
                    // CoverDropLimit allows. A negative limit counts as zero.
                    swayOffset.y -= Mathf.Min(coverDrop * coverTuck, Mathf.Max(0f, bodyView.CoverDropLimit(overlay, swayOffset)));
                }
                bodyView.KeepBoltExitInFrame(overlay, rightItem ? rightItem : leftItem, ref swayOffset);
                bodyView.ApplyHandVisibility();
                // Premultiplying the translation moves everything the overlay draws in camera
                // space. ResetWorldToCameraMatrix undoes it at the next Update.
                overlay.worldToCameraMatrix = Matrix4x4.Translate(swayOffset) * overlay.worldToCameraMatrix;
            }
        }
        /// <summary>
        /// Stable hash of the drop prefab's name, compared with VisEquipment's current hashes. An
        /// empty hand, or an item with no prefab, yields 0.
        /// </summary>
        private static int HeldItemHash(ItemDrop.ItemData? item) => item?.m_dropPrefab
            ? item.m_dropPrefab.name.GetStableHashCode() : 0;

        /// <summary>
        /// Returns a camera-space offset tracing a figure-eight: 0.029 sideways, and 0.006 up and
        /// down at twice the frequency. Strength ramps with horizontal speed from 0.35 to 7 and is
        /// scaled by 0.2 when aiming and 0.55 when crouching. At speed 4 it targets (4 − 0.35) /
        /// 6.65 ≈ 0.55, or about 0.11 when aiming.
        /// </summary>
        private Vector3 EquipmentSway(float dt, bool shown, bool aiming)
        {
            Vector3 velocity = Player.GetVelocity();
            float speed = new Vector2(velocity.x, velocity.z).magnitude;
            // Mounts, water and dodges keep a stable sight picture.
            bool grounded = shown && Player.IsOnGround() && !Player.IsSwimming() && !Player.IsRiding() && !Player.InDodge();
            float locomotion = grounded ? Mathf.InverseLerp(0.35f, 7f, speed) : 0f;
            if (aiming) locomotion *= 0.2f;
            if (Player.IsCrouching()) locomotion *= 0.55f;
            // Exponential smoothing that does not depend on frame rate. At 60 fps the step is 1 −
            // e^(−0.2) ≈ 0.18 of the gap.
            swayStrength = Mathf.Lerp(swayStrength, locomotion, 1f - Mathf.Exp(-12f * dt));
            // Phase advances 2.05 radians per metre. At speed 4 that is 8.2 rad/s, about 1.3
            // cycles per second, and it is frozen while not grounded.
            if (grounded) stridePhase = Mathf.Repeat(stridePhase + speed * 2.05f * dt, Mathf.PI * 2f);
            return new Vector3(Mathf.Sin(stridePhase) * 0.029f, Mathf.Sin(stridePhase * 2f) * 0.006f, 0f) * swayStrength;
        }

        /// <summary>
        /// Changes only the private profile copy. The antialiasing settings are a struct, so the
        /// modified copy must be assigned back.
        /// </summary>
        private void ClearTurnBlur()
        {
            if (!firstPersonProfile) return;
            firstPersonProfile.motionBlur.enabled = false;
            AntialiasingModel.Settings antialiasing = firstPersonProfile.antialiasing.settings;
            if (antialiasing.method == AntialiasingModel.Method.Taa)
            {
                antialiasing.method = AntialiasingModel.Method.Fxaa;
                firstPersonProfile.antialiasing.settings = antialiasing;
            }
        }

        /// <summary>
        /// On the first zoomed call it snapshots whether depth of field and chromatic aberration
        /// are on, then keeps both off while zoomed. After that it restores the snapshot once. With
        /// false and nothing suppressed it does nothing.
        /// </summary>
        private void SuppressAimingEffects(bool aiming)
        {
            if (aiming)
            {
                if (!aimingEffectsSuppressed)
                {
                    depthOfFieldBeforeAim = depthOfField && depthOfField!.enabled;
                    chromaticAberrationBeforeAim = firstPersonProfile && firstPersonProfile!.chromaticAberration.enabled;
                    aimingEffectsSuppressed = true;
                }
                if (depthOfField) depthOfField!.enabled = false;
                if (firstPersonProfile) firstPersonProfile!.chromaticAberration.enabled = false;
                return;
            }
            if (!aimingEffectsSuppressed) return;
            if (depthOfField) depthOfField!.enabled = depthOfFieldBeforeAim;
            if (firstPersonProfile) firstPersonProfile!.chromaticAberration.enabled = chromaticAberrationBeforeAim;
            aimingEffectsSuppressed = false;
        }

        /// <summary>
        /// Recomputed on every call from the current flags and smoothed offsets. The sweep starts
        /// inside the body: the player's centre point when standing, or at most 0.55 above the
        /// pivot when attached or seated. Up to three candidates are tried, and the one nearest the
        /// target that is clear of cover is kept.
        /// </summary>
        private Vector3 EyePosition()
        {
            Transform? attachment = Player.GetAttachPoint();
            Vector3 pivot = attachment ? attachment.position : Player.transform.position;
            Vector3 body = attachment || seated ? pivot + Vector3.up * Mathf.Min(0.55f, eyeHeight) : Player.GetCenterPoint();
            Vector3 lookOffset = attachment || seated
                ? Vector3.zero
                : Player.transform.TransformDirection(standingEyeOffset);
            if (!attachment && !seated && !inBed && !Player.IsSwimming())
            {
                // Looking steeply down (-y from 0.52 to 0.96) nudges the eye forward by 0.38 to
                // 0.44, so the body is not in view. The crouch fraction picks within that range:
                // standing 1.6 with eye 1.41 gives 0.5 and a nudge of 0.41.
                float lookDown = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.52f, 0.96f, -Player.GetLookDir().y));
                float crouch = Mathf.Clamp01((standingHeight - eyeHeight) / 0.38f);
                lookOffset += Player.GetLookYaw() * Vector3.forward
                    * (Mathf.Lerp(0.38f, 0.44f, crouch) * lookDown);
            }
            Vector3 target = pivot + Vector3.up * eyeHeight + lookOffset + mountedSightOffset + seatedHeadOffset;
            Vector3 intended = SweepEye(body, target - body, EyeClearance, supportingFurniture);
            // Attached, seated and bed views, or any result within 12 cm of the target, take the
            // first sweep as is.
            if (attachment || seated || inBed || (intended - target).sqrMagnitude < 0.12f * 0.12f) return intended;

            // The near plane's frustum corner sets the clearance radius.
            float halfV = FirstPersonNearPlane * Mathf.Tan(worldCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // At a 90° vertical field of view and 16:9, this gives halfV 0.028 and a width of
            // 0.0498, so the radius is about 0.064.
            float eyeClearance = new Vector3(halfV * worldCamera.aspect, halfV, FirstPersonNearPlane).magnitude;
            Vector3 widened = SweepEye(body, target - body, eyeClearance);
            // The wider sweep replaces the first only if it is clear of cover and lands closer to
            // the target.
            if (!IntersectsCover(widened, eyeClearance) && (widened - target).sqrMagnitude < (intended - target).sqrMagnitude)
                intended = widened;
            if ((intended - target).sqrMagnitude < 0.12f * 0.12f) return intended;

            // Last try aims 0.11 behind the target along the yaw. It is used only if it is clear
            // and closer than the best so far.
            Vector3 behind = target - Player.GetLookYaw() * Vector3.forward * 0.11f;
            Vector3 withoutForwardNudge = SweepEye(body, behind - body, eyeClearance);
            return IntersectsCover(withoutForwardNudge, eyeClearance)
                || (withoutForwardNudge - target).sqrMagnitude >= (intended - target).sqrMagnitude
                    ? intended : withoutForwardNudge;
        }

        /// <summary>
        /// On entry it resets state and takes the facing from the body's forward. It then aims the
        /// eye at the head-bone eye (for a seat with a known head offset) or 0.1 above the head
        /// point, lifted and swept clear of cover. After the settle time, changes of 4 cm or less
        /// (0.0016 = 0.04²) are ignored, and the facing is left as it is too.
        /// </summary>
        private void UpdateBedView(Transform support, Transform? seat, bool entering, float dt)
        {
            if (entering)
            {
                bedAttachment = support;
                bedEyeVelocity = Vector3.zero;
                bedFacing = support.InverseTransformDirection(Player.transform.forward);
                bedSettleTime = BedTransitionTime;
            }

            Vector3 authoredHead = Player.GetHeadPoint();
            Transform? piece = seat ? seat!.GetComponentInParent<Piece>()?.transform : null;
            Vector3 target = seat && hasHeadEye ? headBone!.TransformPoint(eyeFromHead) : authoredHead + Vector3.up * 0.1f;
            float lift = seat ? 0.07f : 0.025f;
            if (seat && restingBody!.Hips)
                lift = Mathf.Clamp(restingBody.Hips.position.y + 0.1f - target.y, lift, 0.13f);
            Vector3 intended = SweepEye(authoredHead, (target - authoredHead) + Vector3.up * lift, 0.065f, piece);
            // If the swept eye still touches cover, it is pushed up by up to 0.08 with a smaller
            // sphere. The bed piece is excluded from both sweeps.
            if (IntersectsCover(intended, 0.035f))
                intended = SweepEye(intended, Vector3.up * 0.08f, 0.045f, piece);

            Vector3 local = support.InverseTransformPoint(intended);
            if (bedSettleTime <= 0f && (local - bedEye).sqrMagnitude <= 0.0016f)
                return;
            bedSettleTime -= dt;
            // Snaps on entry, otherwise eases over about 0.15 s.
            bedEye = entering ? local : Vector3.SmoothDamp(bedEye, local, ref bedEyeVelocity, 0.15f, float.PositiveInfinity, dt);
            if (restingBody!.Hips)
            {
                // The horizontal vector from head to hips sets the facing once it is longer than
                // √0.065 ≈ 0.25.
                Vector3 headOffset = Vector3.ProjectOnPlane(restingBody.Hips.position - authoredHead, Vector3.up);
                if (headOffset.sqrMagnitude > 0.065f)
                {
                    // Prefer the support's own axis when the body lies close to it.
                    Vector3 axis = Vector3.ProjectOnPlane(support.forward, Vector3.up).normalized;
                    if (Vector3.Dot(axis, headOffset) < 0f) axis = -axis;
                    // The support's axis is used when it lies within about 32° (cosine 0.85) of
                    // the body line. The result is slerped at 8·dt so turns stay gradual.
                    Vector3 direction = Vector3.Dot(axis, headOffset.normalized) > 0.85f ? axis : headOffset.normalized;
                    bedFacing = Vector3.Slerp(bedFacing, support.InverseTransformDirection(direction), 8f * dt);
                }
            }
        }

        /// <summary>
        /// Moves from start along offset but stops 0.015 before the first solid cover, and never
        /// goes behind start. For an offset of 0.5 with a hit at 0.3, the result is at 0.285.
        /// Offsets of 1 mm or less return start.
        /// </summary>
        private Vector3 SweepEye(Vector3 start, Vector3 offset, float radius, Transform? ignored = null)
        {
            float distance = offset.magnitude;
            if (distance <= 0.001f) return start;
            Vector3 direction = offset / distance;
            if (CastCover(start, radius, direction, distance, out float nearest, ignored))
                distance = Mathf.Max(0f, nearest - 0.015f);
            return start + direction * distance;
        }

        // Enumerate every result, then apply the same solid/ignored-object rules used elsewhere.
        private bool CastCover(Vector3 start, float radius, Vector3 direction, float distance, out float nearest, Transform? ignored = null)
        {
            int hitCount = Physics.SphereCastNonAlloc(
                start, radius, direction, coverHits, distance, Clearance, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped the nearest hit, so SphereCastAll repeats the query
            // before the minimum is taken.
            var hits = hitCount < coverHits.Length
                ? coverHits
                : Physics.SphereCastAll(
                    start, radius, direction, distance, Clearance, QueryTriggerInteraction.Ignore);
            if (hits != coverHits) hitCount = hits.Length;
            // Stays infinite when no solid, non-ignored hit exists, and the method then returns
            // false.
            nearest = float.PositiveInfinity;
            for (int i = 0; i < hitCount; i++)
                if (hits[i].distance < nearest && IsSolidCover(hits[i].collider)
                    && (!ignored || !hits[i].collider.transform.IsChildOf(ignored)))
                    nearest = hits[i].distance;
            return nearest < float.PositiveInfinity;
        }

        /// <summary>
        /// Sphere overlap filtered by IsSolidCover. It falls back to the allocating query when the
        /// buffer fills.
        /// </summary>
        private bool IntersectsCover(Vector3 center, float radius)
        {
            int count = Physics.OverlapSphereNonAlloc(
                center, radius, coverOverlaps, Clearance, QueryTriggerInteraction.Ignore);
            if (count < coverOverlaps.Length) return HasSolidCover(coverOverlaps, count);
            Collider[] overlaps = Physics.OverlapSphere(center, radius, Clearance, QueryTriggerInteraction.Ignore);
            return HasSolidCover(overlaps, overlaps.Length);
        }

        /// <summary>
        /// Box form, passed as boxIntersectsCover to EquipmentView.MeetsCover. The buffer fallback
        /// works the same way.
        /// </summary>
        private bool IntersectsCover(Vector3 center, Vector3 halfSize, Quaternion rotation)
        {
            int count = Physics.OverlapBoxNonAlloc(
                center, halfSize, coverOverlaps, rotation, Clearance, QueryTriggerInteraction.Ignore);
            if (count < coverOverlaps.Length) return HasSolidCover(coverOverlaps, count);
            Collider[] overlaps = Physics.OverlapBox(
                center, halfSize, rotation, Clearance, QueryTriggerInteraction.Ignore);
            return HasSolidCover(overlaps, overlaps.Length);
        }

        private static bool HasSolidCover(Collider[] overlaps, int count)
        {
            for (int i = 0; i < count; i++)
                if (IsSolidCover(overlaps[i])) return true;
            return false;
        }

        // Plants, pickables and natural brush are not viewpoint cover.
        private static bool IsSolidCover(Collider? collider) => collider
            && !collider!.GetComponentInParent<Plant>()
            && !collider.GetComponentInParent<Pickable>()
            && !(collider.GetComponentInParent<Destructible>()
            is { } destructible && NaturalBrush.Contains(destructible.gameObject))
            && !(collider.GetComponentInParent<ZNetView>() is { } view
            && NaturalBrush.Contains(view.gameObject));

        private static bool IsTorch(ItemDrop.ItemData? item) => item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch;

        /// <summary>
        /// Target for the smoothed equipment offset: 0.34 sideways for bow-draw bows (0.15
        /// otherwise), and 0.21 forward with a torch in either hand (0.1 otherwise).
        /// </summary>
        private Vector2 PreferredEquipmentOffset()
        {
            ItemDrop.ItemData.SharedData? weapon = Player.GetCurrentWeapon()?.m_shared;
            bool bowGrip = weapon?.m_skillType == Skills.SkillType.Bows && weapon.m_attack?.m_bowDraw == true;
            bool torch = IsTorch(Player.LeftItem) || IsTorch(Player.RightItem);
            return new Vector2(bowGrip ? 0.34f : 0.15f, torch ? 0.21f : 0.1f);
        }

        /// <summary>
        /// Two passes. The first restores and drops entries whose renderer is gone or no longer
        /// under the player, and particle entries that are no longer held-torch effects. The second
        /// scans active renderers under the player and hides new ones. Renderers already tracked
        /// are skipped, so their saved state stays the original.
        /// </summary>
        private void HideBody(GameObject? leftTorch, GameObject? rightTorch)
        {
            bool IsHeldTorchEffect(ParticleSystemRenderer particles) =>
                (leftTorch && particles.transform.IsChildOf(leftTorch!.transform)
                    || rightTorch && particles.transform.IsChildOf(rightTorch!.transform))
                && EquipmentView.IsStockTorchEffect(particles);

            detached.Clear();
            foreach ((Renderer renderer, RendererState state) in bodyRenderers)
            {
                if (renderer && renderer.transform.IsChildOf(Player.transform))
                {
                    if (renderer is not ParticleSystemRenderer particles || IsHeldTorchEffect(particles)) continue;
                }
                RestoreRenderer(renderer, state);
                detached.Add(renderer);
            }
            foreach (Renderer renderer in detached) bodyRenderers.Remove(renderer);
            scan.Clear();
            Player.GetComponentsInChildren(false, scan);
            foreach (Renderer renderer in scan)
            {
                if (bodyRenderers.ContainsKey(renderer)) continue;
                if (renderer is ParticleSystemRenderer heldTorchEffect && IsHeldTorchEffect(heldTorchEffect))
                {
                    bodyRenderers.Add(renderer, new RendererState(renderer));
                    renderer.forceRenderingOff = true;
                }
                else if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                {
                    bodyRenderers.Add(renderer, new RendererState(renderer));
                    // The body keeps casting shadows.
                    if (renderer.shadowCastingMode == ShadowCastingMode.Off) renderer.forceRenderingOff = true;
                    else renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                }
            }
        }

        /// <summary>
        /// Destroyed renderers are skipped.
        /// </summary>
        private static void RestoreRenderer(Renderer renderer, RendererState state)
        {
            if (!renderer) return;
            renderer.forceRenderingOff = state.ForceOff;
            renderer.shadowCastingMode = state.Shadows;
        }

        /// <summary>
        /// Undoes the constructor in reverse order of dependence. Aiming effects are restored
        /// before the profile copy is destroyed, and CameraEffects.ApplySettings is re-run via
        /// reflection after the native profile returns. A listener on the camera's own transform
        /// keeps its rotation.
        /// </summary>
        public void Dispose()
        {
            Camera.onPreCull -= IsolateRenderLayers;
            SuppressAimingEffects(false);
            foreach ((Renderer renderer, RendererState state) in bodyRenderers) RestoreRenderer(renderer, state);
            if (firstPersonProfile)
            {
                if (processing && processing.profile == firstPersonProfile)
                {
                    processing.profile = nativeProfile;
                    CameraEffects effects = processing.GetComponent<CameraEffects>();
                    if (effects && GraphicsSettingsManager.Instance != null)
                        AccessTools.Method(typeof(CameraEffects), "ApplySettings")?.Invoke(effects, null);
                }
                UnityEngine.Object.Destroy(firstPersonProfile);
            }
            if (worldCamera)
            {
                worldCamera.cullingMask = originalMask;
                worldCamera.nearClipPlane = originalNear;
                if (listener && listener.transform != worldCamera.transform) listener.transform.localRotation = listenerRotation;
            }
            bodyView!.Dispose();
            restingBody!.Dispose();
            if (animator) animator.cullingMode = originalAnimationCulling;
            overlay.enabled = false;
            UnityEngine.Object.Destroy(overlayRoot);
        }

        /// <summary>
        /// Snapshot of shadow mode and forceRenderingOff, taken before HideBody changes them.
        /// </summary>
        private readonly struct RendererState
        {
            internal readonly ShadowCastingMode Shadows;
            internal readonly bool ForceOff;
            internal RendererState(Renderer renderer) { Shadows = renderer.shadowCastingMode; ForceOff = renderer.forceRenderingOff; }
        }
    }
}
