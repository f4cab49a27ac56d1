/*
 * Binds the settings, installs the Harmony patches and holds one static FirstPersonRig that is
 * tied to a single player and camera. Each frame the GameCamera.UpdateCamera prefix decides
 * whether first person applies and updates the remembered view choice from the toggle key, the
 * scroll wheel or the gamepad. It then creates, keeps or drops the rig, and lets the rig pose the
 * camera instead of vanilla. The other patches share the rig and the aimHeld flag: SetControls
 * records aiming from Block, and the aim, projectile, hover, crosshair, listener and shake patches
 * change vanilla results only for the player the rig is bound to. ReleaseRig clears that shared
 * state whenever the view drops out.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Solrenia.FieldArtillery;
using HarmonyLib;
using UnityEngine;

namespace QuabeBex.FirstPerson
{
    [BepInPlugin(Id, "Seldaro First Person", "0.3.0")]
    // Load after mounted-weapon and combat-control owners so late Harmony postfixes
    // observe their final result. Dependencies remain optional.
	[BepInDependency("solrenia.fieldartillery", BepInDependency.DependencyFlags.SoftDependency)]
	[BepInDependency("com.quabebex.helmr", BepInDependency.DependencyFlags.SoftDependency)]
	[BepInDependency("com.quabebex.surtlngwrks",
		BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class FirstPersonPlugin : BaseUnityPlugin
    {
		public const string Id = "com.quabebex.firstperson";
        /// <summary>
        /// The only rig. It is null whenever vanilla controls the camera, and Active compares its
        /// player against the caller.
        /// </summary>
        private static FirstPersonRig rig;
        private static ConfigEntry<bool> enabledInGame;
        private static ConfigEntry<KeyboardShortcut> toggle;
        private static ConfigEntry<float> fieldOfView;
        private static ConfigEntry<bool> mouseWheelZoom;
        private static ConfigEntry<bool> gamepadZoom;
        private static ConfigEntry<bool> aimZoom;
        private static ConfigEntry<float> aimFovFraction;
        /// <summary>
        /// Written by the SetControls prefix and read by PrecisionAim and CameraPose. It is cleared
        /// while a menu is open and on release.
        /// </summary>
        private static bool aimHeld;
        /// <summary>
        /// Holds the previous frame's gamepad zoom-out state, so a held button leaves first person
        /// once per press.
        /// </summary>
        private static bool zoomOutLatched;
        private Harmony harmony;
        /// <summary>
        /// Only the first rig exception is logged, which keeps a failure that repeats every frame
        /// from flooding the log.
        /// </summary>
        private static bool reportedFailure;

        /// <summary>
        /// Ref accessors into private game fields by name. Assigning through them writes the field
        /// directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameCamera, float> CameraDistance =
            AccessTools.FieldRefAccess<GameCamera, float>("m_distance");
        private static readonly AccessTools.FieldRef<GameCamera, bool> FreeFly =
            AccessTools.FieldRefAccess<GameCamera, bool>("m_freeFly");
        private static readonly AccessTools.FieldRef<GameCamera, bool> WaterClipping =
            AccessTools.FieldRefAccess<GameCamera, bool>("m_waterClipping");
        private static readonly AccessTools.FieldRef<GameCamera, float> Shake =
            AccessTools.FieldRefAccess<GameCamera, float>("m_shakeIntensity");
        private static readonly AccessTools.FieldRef<Attack, Humanoid> Attacker =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

        /// <summary>
        /// A server lock forces the view on whatever the local preference is.
        /// </summary>
        private static bool ViewEnabled => ServerViewLock.Required || enabledInGame.Value;

        private void Awake()
        {
            enabledInGame = Config.Bind("Camera", "Enabled", true,
                "Use first-person view in normal gameplay. The toggle is remembered between worlds.");
            toggle = Config.Bind("Camera", "Toggle", new KeyboardShortcut(KeyCode.CapsLock),
                "Switch first-person view on or off.");
            fieldOfView = Config.Bind("Camera", "VerticalFov", 68f,
                new ConfigDescription("Vertical field of view in first person.",
                    new AcceptableValueRange<float>(55f, 90f)));
            mouseWheelZoom = Config.Bind("Camera", "MouseWheelZoom", true,
                "Scroll to the closest zoom setting to enter first person. Press the Toggle key to leave.");
            gamepadZoom = Config.Bind("Camera", "GamepadZoom", false,
                "Allow the optional gamepad zoom shortcut to enter or leave first person.");
            aimZoom = Config.Bind("Aiming", "Enabled", true,
                "Hold Block to zoom and aim precisely with an eligible ranged weapon or mounted gun.");
            aimFovFraction = Config.Bind("Aiming", "FieldOfViewFraction", 0.67f,
                new ConfigDescription("Fraction of the normal vertical field of view while aiming.",
                    new AcceptableValueRange<float>(0.5f, 0.86f)));

			// These settings are bound before PatchAll, so patched code can already read them, for
			// example ServerViewLock.Required.
			ArenaMovement.Bind(Config, Logger);
			ServerViewLock.Bind(Config, Logger);
            // Any number of rig failures can arrive, but only the first is logged.
            FirstPersonRig.ReportFailure = exception =>
            {
                if (reportedFailure) return;
                reportedFailure = true;
                Logger.LogError(exception);
            };
            harmony = new Harmony(Id);
            harmony.PatchAll(typeof(FirstPersonPlugin).Assembly);
            // Each soft dependency that is loaded and has a live instance gets its assembly's
            // mounted-weapon code patched. Absent dependencies are skipped.
            foreach (var id in new[] { "solrenia.fieldartillery", "com.quabebex.helmr",
                "com.quabebex.surtlngwrks" })
            {
                if (Chainloader.PluginInfos.TryGetValue(id, out PluginInfo owner) && owner.Instance)
                    MountedWeaponAim.Patch(harmony, owner.Instance.GetType().Assembly, Logger);
            }
        }

        /// <summary>
        /// The rig is released before unpatching, while the crosshair restore it calls is still
        /// valid. The report hook is then cleared.
        /// </summary>
        private void OnDestroy()
        {
            ReleaseRig();
            harmony?.UnpatchAll(Id);
            FirstPersonCrosshair.Dispose();
            FirstPersonRig.ReportFailure = null;
        }

        /// <summary>
        /// True only for the player the current rig is bound to. It is false when there is no rig.
        /// </summary>
        internal static bool Active(Player player)
        {
            return rig != null && rig.Player == player;
        }

        // Avatar lifecycle messages describe the hidden body, not the active view.
        // Skill notifications and effects remain visible feedback in first person.
        private static bool UsesFirstPersonSkillFeedback(Player player)
        {
            return player == Player.m_localPlayer && Active(player) && ViewEnabled;
        }

        /// <summary>
        /// Gameplay control counts as first person only for the local, bound player with the view
        /// on. No menu may be open, and death, teleport, sleep, intro, cutscene and free fly all
        /// exclude it.
        /// </summary>
        internal static bool MovementActive(Player player)
        {
            return player == Player.m_localPlayer && Active(player) && ViewEnabled && !MenuOpen() &&
                   !player.IsDead() && !player.IsTeleporting() && !player.IsSleeping() && !player.InIntro() &&
                   !player.InCutscene() && !FreeFly(rig.GameCamera);
        }

        // Muzzle is the actual local origin from the gun's own draw code when that specific
        // method is patched. The fallback deliberately adds no assumptions beyond a transform.
        internal static Vector3 MountedDirection(Component gun, Transform muzzle, Vector3 original)
        {
            // The muzzle is redirected only when the local player in first person is controlling
            // this very gun. Every other caller gets its original direction back.
            var player = Player.m_localPlayer;
            return player && Active(player) && player.GetDoodadController() == gun
                ? rig.AimFrom(muzzle.position, gun.transform)
                : original;
        }

        /// <summary>
        /// This is the single teardown path. Dropping the rig also drops the aim state and restores
        /// the vanilla crosshair.
        /// </summary>
        private static void ReleaseRig()
        {
            rig?.Dispose();
            rig = null;
            aimHeld = false;
            FirstPersonCrosshair.Restore();
        }

        /// <summary>
        /// This is true if any listed UI panel is visible or the chat has focus. Callers use it to
        /// pause preference input, aiming and the crosshair.
        /// </summary>
        private static bool MenuOpen()
        {
            return InventoryGui.IsVisible() || StoreGui.IsVisible() || Menu.IsVisible() ||
                   Minimap.IsOpen() || Hud.IsPieceSelectionVisible() || Hud.InRadial() ||
                   TextInput.IsVisible() || Console.IsVisible() ||
                   (Chat.instance && Chat.instance.HasFocus()) || UnifiedPopup.IsVisible();
        }

        // Held Block is the aim input. This deliberately does not accept a raw mouse
        // button, where it could fight melee and item use.
        internal static bool PrecisionAim(Humanoid character)
        {
            // Aiming needs the local player, Block held as recorded by SetControls, and aiming
            // still allowed right now.
            return character is Player player && player == Player.m_localPlayer && aimHeld && CanAimZoom(player);
        }

        private static bool CanAimZoom(Player player)
        {
            // While mounted, only guns recognised by MountedWeaponAim qualify. On foot, being
            // attached, riding, swimming, dodging, placing or holding a shield in either hand
            // rules it out.
            if (!aimZoom.Value || !MovementActive(player)) return false;
            if (player.GetDoodadController() is { } mount)
            {
                return mount is Component gun && MountedWeaponAim.IsGun(gun);
            }
            if (player.IsAttached() || player.IsRiding() || player.IsSwimming() || player.InDodge() || player.InPlaceMode() ||
                player.LeftItem?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ||
                player.RightItem?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) return false;
            // Only projectile attacks that use a bow draw or a reload qualify. Other weapons never
            // zoom.
            var attack = player.GetCurrentWeapon()?.m_shared.m_attack;
            return attack is { m_attackType: Attack.AttackType.Projectile } &&
                   (attack.m_bowDraw || attack.m_requiresReload);
        }

        private static bool TogglePressed()
        {
            var shortcut = toggle.Value;
            // A main key of None disables the toggle. Otherwise the main key must go down this
            // frame with every modifier held, and extra held keys don't block it.
            if (shortcut.MainKey == KeyCode.None || !ZInput.GetKeyDown(shortcut.MainKey))
                return false;
            foreach (var modifier in shortcut.Modifiers)
                if (!ZInput.GetKey(modifier)) return false;
            return true;
        }

        /// <summary>
        /// Order matters: the server lock freezes the preference, the toggle key wins next, and
        /// then the scroll wheel. The gamepad is checked only if the wheel did not act this frame.
        /// </summary>
        private static void UpdateViewPreference(GameCamera camera, Player player)
        {
            if (ServerViewLock.Required) return;
            if (TogglePressed())
            {
                enabledInGame.Value = !enabledInGame.Value;
                return;
            }

            if (UpdateMouseView(camera, player)) return;

            // The gamepad path needs the option on, no placement, an active gamepad and JoyAltKeys
            // held. Letting go of these resets the latch, so the next zoom-out counts as a fresh
            // press.
            if (!gamepadZoom.Value || player.InPlaceMode() || !ZInput.IsGamepadActive() ||
                !ZInput.GetButton("JoyAltKeys"))
            {
                zoomOutLatched = false;
                return;
            }

            bool zoomOut = ZInput.GetButton("JoyCamZoomOut");
            if (zoomOut && !zoomOutLatched && enabledInGame.Value)
            {
                enabledInGame.Value = false;
                // Leaving pushes the third-person camera out to at least 1.6, or a quarter unit
                // past the minimum. For example, a minimum of 1 gives 1.6 and a minimum of 1.5
                // gives 1.75.
                CameraDistance(camera) = Mathf.Max(camera.m_minDistance + 0.25f, 1.6f);
            }
            else if (!zoomOut && !enabledInGame.Value &&
                     CameraDistance(camera) <= camera.m_minDistance + 0.01f &&
                     ZInput.GetButton("JoyCamZoomIn"))
            {
                enabledInGame.Value = true;
            }
            zoomOutLatched = zoomOut;
        }

        private static bool UpdateMouseView(GameCamera camera, Player player)
        {
            // This returns false, leaving the gamepad path to run, when the option is off, in
            // placement mode, or on the debug Shift+C combination.
            if (!mouseWheelZoom.Value || player.InPlaceMode() ||
                (Player.m_debugMode && ZInput.GetKey(KeyCode.LeftShift) && ZInput.GetKey(KeyCode.C)))
                return false;
            // The scroll value is clamped to ±0.05, which caps how far one frame can move the
            // predicted distance.
            float scroll = Mathf.Clamp(ZInput.GetMouseScrollWheel(), -0.05f, 0.05f);

            // First person starts only on an inward scroll while it is off, and only when the
            // predicted distance reaches the minimum plus 0.001. With zoomSens 10, a scroll of
            // 0.05 and a minimum of 1, a distance of 1.3 gives 0.8 and enters, while a distance of
            // 2 gives 1.5 and does not.
            if (enabledInGame.Value || scroll <= 0f ||
                CameraDistance(camera) - scroll * camera.m_zoomSens >
                    camera.m_minDistance + 0.001f)
                return false;

            // The distance is snapped to the minimum, and returning true skips the gamepad path
            // this frame.
            CameraDistance(camera) = camera.m_minDistance;
            enabledInGame.Value = true;
            return true;
        }

        [HarmonyPatch(typeof(Player), "Message")]
        private static class SkillNotification
        {
            private const string SkillUp = "$msg_skillup ";

            /// <summary>
            /// This applies only to messages that start with the exact prefix, ordinal and
            /// case-sensitive. A null text is treated as no match. Matching messages move to the
            /// top-left slot with the prefix removed.
            /// </summary>
            private static void Prefix(Player __instance, ref MessageHud.MessageType __0, ref string __1)
            {
                // Valheim's skill title says "$msg_skillup " (including its original
                // space). Match the parser's delimiter instead of removing a character
                // from the visible skill name itself.
                if (!UsesFirstPersonSkillFeedback(__instance) ||
                    !(__1?.StartsWith(SkillUp, StringComparison.Ordinal) ?? false)) return;
                __0 = MessageHud.MessageType.TopLeft;
                __1 = __1.Substring(SkillUp.Length);
            }
        }

        [HarmonyPatch(typeof(Player), "OnSkillLevelup")]
        private static class SkillEffect
        {
            /// <summary>
            /// Returning false skips vanilla and plays only the level-up effect, parented to the
            /// player and raised 0.15 units above its root.
            /// </summary>
            private static bool Prefix(Player __instance, EffectList ___m_skillLevelupEffects)
            {
                if (!UsesFirstPersonSkillFeedback(__instance)) return true;
                var transform = __instance.transform;
                ___m_skillLevelupEffects.Create(transform.position + Vector3.up * 0.15f, transform.rotation,
                    transform, 1f, -1, __instance.GetZDOID());
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class AimInput
        {
            /// <summary>
            /// Priority First means later prefixes already see Block cleared when it was used for
            /// aiming, so it zooms instead of raising a shield.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Player __instance, ref bool block, ref bool blockHold, ref bool run)
            {
                if (__instance != Player.m_localPlayer) return;
                aimHeld = (block || blockHold) && CanAimZoom(__instance);
                // A mounted gun is told the precision state every frame, false included. On foot,
                // aiming disables running.
                if (__instance.GetDoodadController() is Component mount)
                    MountedWeaponAim.SetPrecision(mount, aimHeld);
                else if (aimHeld)
                    run = false;
                if (aimHeld) block = blockHold = false;
            }
        }

        // Vanilla bow aim still reduces movement even after blocking is cleared.
        // Applying this to the authoritative outcome avoids affecting AI or co-op players.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAttackSpeedFactorMovement))]
        private static class AimedMovement
        {
            /// <summary>
            /// This applies only on foot, outside debug flight, while aiming. It multiplies the
            /// speed factor by 0.55, so 1.0 becomes 0.55.
            /// </summary>
            private static void Postfix(Humanoid __instance, ref float __result)
            {
                if (__instance is not Player player || player.GetDoodadController() != null || player.IsDebugFlying() ||
                    !PrecisionAim(player)) return;
                __result *= 0.55f;
            }
        }

        [HarmonyPatch(typeof(Player), "SetMouseLook")]
        private static class AimedLook
        {
            private static void Prefix(Player __instance, ref Vector2 __0)
            {
                // Mouse look is scaled by the rig's factor for the bound player, which lets aiming
                // change look sensitivity.
                if (Active(__instance)) __0 *= rig.AimLookScale;
            }
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        private static class CameraPose
        {
            /// <summary>
            /// Returning true runs vanilla UpdateCamera, and false means the rig has posed the
            /// camera. Each exit that hands control back to vanilla releases the rig first.
            /// </summary>
            private static bool Prefix(GameCamera __instance, float dt)
            {
                var player = Player.m_localPlayer;
                if (!player)
                {
                    ReleaseRig();
                    return true;
                }

                bool menuOpen = MenuOpen();
                var netView = player.GetComponent<ZNetView>();
                // This is true only when the player's ZDO holds a positive value under this key. A
                // missing network view or ZDO counts as false.
                bool downed = netView && (netView.GetZDO()?.GetLong("dlc.revive.deadline", 0L) ?? 0L) > 0L;
                // Under the server lock, free fly is turned off before the test below, so it can't
                // knock the view out.
                if (ServerViewLock.Required) FreeFly(__instance) = false;

                // Preserve vanilla assumptions for dead, corpse, cutscene, and intro states.
                if (player.IsDead() || player.IsTeleporting() || player.InIntro() ||
                    ((player.InCutscene() && !player.InBed() && !player.IsSleeping() && !downed) ||
                     FreeFly(__instance)))
                {
                    zoomOutLatched = false;
                    ReleaseRig();
                    return true;
                }

                // Control menus are transient workstation views. Preserve the player's
                // chosen view mode and pan restriction until gameplay input resumes.
                if (!menuOpen) UpdateViewPreference(__instance, player);
                if (!ViewEnabled)
                {
                    ReleaseRig();
                    return true;
                }
                // Ownership is bound to both the player and camera. Revalidate every frame so
                // replacement, death, sleep/respawn, teleport recovery, or settings changes
                // cannot leave a stale avatar speaking through a new authoritative camera.
                if (rig != null && (rig.Player != player || rig.GameCamera != __instance)) ReleaseRig();

                try
                {
                    if (rig == null)
                    {
                        // The body is turned to the look direction once, when the rig is created.
                        rig = new FirstPersonRig(__instance, player);
                        ArenaMovement.AlignBodyToLook(player);
                    }
                    // This is the reusable camera's boundary. Assign every mutable member
                    // explicitly each frame instead of relying on vanilla and third-party
                    // code preserving its current scalar value.
                    WaterClipping(__instance) = false;
                    Shake(__instance) = 0f;
                    // An open menu drops aiming and is passed on to the rig; the remembered
                    // view mode itself is left unchanged.
                    if (menuOpen) aimHeld = false;
                    float normalFov = fieldOfView.Value;
                    // Aiming is checked again because conditions may have changed since
                    // SetControls ran. For example, a field of view of 68 with a fraction of 0.67
                    // gives 45.56 while aiming.
                    bool preciseAim = aimHeld && CanAimZoom(player);
                    // The rig receives whether input is allowed, meaning no menu is open, and the
                    // ZDO downed flag.
                    rig.Update(dt, normalFov, preciseAim
                        ? normalFov * aimFovFraction.Value
                        : normalFov, !menuOpen, downed);
                    return false;
                }
                catch (Exception exception)
                {
                    // The error is reported once and the saved preference is switched off. Vanilla
                    // then draws this frame.
                    FirstPersonRig.ReportFailure?.Invoke(exception);
                    enabledInGame.Value = false;
                    ReleaseRig();
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(GameCamera), "ToggleFreeFly")]
        private static class FreeCamera
        {
            /// <summary>
            /// Free fly can't be toggled while the server requires first person.
            /// </summary>
            private static bool Prefix() => !ServerViewLock.Required;
        }

        // A towed cart's hover trigger tests the detached avatar. Consult attachment once
        // per first-person hover result and present the cart through vanilla's own target.
        [HarmonyPatch(typeof(Player), "UpdateHover")]
        private static class TowedCartInteraction
        {
            /// <summary>
            /// Reads the cart class's private static list of instances through reflection.
            /// </summary>
            private static readonly AccessTools.FieldRef<List<Vagon>> Carts =
                AccessTools.StaticFieldRefAccess<List<Vagon>>(AccessTools.Field(typeof(Vagon), "m_instances"));

            /// <summary>
            /// This acts only when nothing interactable is hovered. It picks the first cart
            /// attached to this player, so towing does not hide the cart.
            /// </summary>
            private static void Postfix(Player __instance, ref GameObject ___m_hovering)
            {
                if (!MovementActive(__instance) || __instance.GetDoodadController() != null ||
                    (___m_hovering && ___m_hovering.GetComponentInParent<Interactable>() != null)) return;
                foreach (var cart in Carts())
                {
                    if (!cart || !cart.IsAttached(__instance)) continue;
                    ___m_hovering = cart.gameObject;
                    return;
                }
            }
        }

        // The avatar still performs its normal procedural motion and effects. This
        // camera's pose is authoritative, so remove only its third-person shake.
        [HarmonyPatch(typeof(GameCamera), "AddShake")]
        private static class SuppressShake
        {
            /// <summary>
            /// Shake is skipped only for the rig's camera, and all other cameras keep it.
            /// </summary>
            private static bool Prefix(GameCamera __instance) => rig?.GameCamera != __instance;
        }

        // Vanilla gates some screen-space elements behind configurable health hiding.
        // Follow the vanilla crosshair method instead, so those semantics are preserved.
        [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
        private static class CrosshairAppearance
        {
            /// <summary>
            /// The first-person crosshair is drawn at the rig's viewport centre. It appears only if
            /// the rig allows it, the HUD is visible, no menu is open and no text viewer is
            /// showing.
            /// </summary>
            private static void Postfix(Hud __instance, Player player)
            {
                if (!Active(player)) return;
                bool textViewerVisible = TextViewer.instance && TextViewer.instance.IsVisible();
                FirstPersonCrosshair.Update(__instance, rig.ViewportCenter,
                    rig.ShowCrosshair && __instance.IsVisible() && !MenuOpen() &&
                    !textViewerVisible);
            }
        }

        // UpdateCamera publishes its local listener position immediately before this
        // method. Keep weapon/footstep audio at the visible camera in first person.
        [HarmonyPatch(typeof(GameCamera), "UpdateListner")]
        private static class FirstPersonSound
        {
            private static void Postfix(GameCamera __instance, AudioListener ___m_listner)
            {
                // The audio listener is moved to the camera's pose after vanilla has placed it.
                // Other cameras and a missing listener are left alone.
                if (rig?.GameCamera != __instance || !___m_listner) return;
                var transform = __instance.transform;
                ___m_listner.transform.SetPositionAndRotation(transform.position, transform.rotation);
            }
        }

        // Some authoritative paths tear down the camera with this object. Release the
        // rig whenever its own camera is destroyed.
        [HarmonyPatch(typeof(GameCamera), "OnDestroy")]
        private static class CameraDestroyed
        {
            private static void Prefix(GameCamera __instance)
            {
                // The rig is released only when its own camera is destroyed.
                if (rig?.GameCamera == __instance) ReleaseRig();
            }
        }

        // Listed natural brush gets its contact box once the scene's prefab registry exists. The
        // rig's cover layers count the box, so a second scene adds no second one.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class BrushContacts
        {
            private static void Postfix(ZNetScene __instance) =>
                NaturalBrush.AddMissingContacts(__instance, FirstPersonRig.Clearance);
        }

        // Let the rig adjust the local player's projectile spawn point and direction
        // to the first-person view after every other patch has run.
        [HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
        private static class ProjectileAim
        {
            /// <summary>
            /// Priority Last runs this after other postfixes, so it adjusts their final spawn point
            /// and direction.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Attack __instance, ref Vector3 spawnPoint, ref Vector3 aimDir)
            {
                // The attacker is read from the Attack's private character field. Only the bound
                // player's shots are redirected.
                if (Attacker(__instance) is not Player player || !Active(player)) return;
                rig.AimProjectile(ref spawnPoint, ref aimDir);
            }
        }

        // Avatar turning is cosmetic in first person and would otherwise alter the
        // direction used for melee and projectiles away from the camera ray.
        [HarmonyPatch(typeof(Player), "get_AttackTowardsPlayerLookDir")]
        private static class AimFacing
        {
            private static bool Prefix(Player __instance, ref bool __result)
            {
                // For the bound player, attacks never turn toward the avatar's look direction.
                // Everyone else keeps vanilla.
                if (!Active(__instance)) return true;
                __result = false;
                return false;
            }
        }

        // Bows, turrets, and related effects ask this for their aim direction. Answer
        // from the first-person view for the active player.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAimDir))]
        private static class AimConvergence
        {
            private static void Postfix(Humanoid __instance, Vector3 fromPoint, ref Vector3 __result)
            {
                // The aim is recomputed from the caller's origin along the rig's view. No gun
                // transform is passed here, unlike MountedDirection.
                if (__instance is not Player player || !Active(player)) return;
                __result = rig.AimFrom(fromPoint, null);
            }
        }
    }
}
