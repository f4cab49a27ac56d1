/*
 * Checks how aiming changes once the plug-in is loaded into the host world. Blocking with a bow
 * zooms the field of view, drops running and the blocking flag, and slows movement and mouse look,
 * while a shield or an open menu leaves all of these alone. Shots must leave near the eye toward
 * the point the view ray hits on the wall, without turning the body; with the view disabled they
 * follow the look direction and turn the body instead. Each test calls Start first, then drives
 * the world with Run commands and frame steps.
 */
using BepInEx.Logging;
using HarmonyLib;
using Host;
using QuabeBex.FirstPerson;
using UnityEngine;
using Xunit;

namespace FirstPerson.Tests
{
    public class AimTests : HostTest
    {
        // Where the view's ray meets the wall's near face.
        Vector3 Crosshair(Vector3 eye, Vector3 look) => eye + look * ((11.75f - eye.z) / look.z);

        [Fact]
        public void Block_with_a_bow_zooms_stops_running_slows_and_scales_mouse_look()
        {
            Start();
            // Run is held before blocking so the test can show that aiming cancels it.
            ZInput.ButtonsHeld.Add("Run");
            Run("block on", "frames 20");
            // 68 is the unzoomed field of view, so the zoomed one is 68 × 0.67 = 45.56 degrees.
            Assert.Equal(68f * 0.67f, World.Camera.fieldOfView, 2);
            Assert.False(Player.IsRunning());
            Assert.False(Player.m_blocking);
            Assert.Equal(0.55f, Player.GetAttackSpeedFactorMovement(), 3);
            Run("mouse 10 0");
            // The yaw per mouse unit shrinks by the ratio of the tangents of the half-angles:
            // tan(22.78°) / tan(34°) ≈ 0.42 / 0.6745 ≈ 0.62, so the expected yaw is about 6.2
            // degrees.
            float scale = Mathf.Tan(68f * 0.67f * Mathf.Deg2Rad / 2f) / Mathf.Tan(34f * Mathf.Deg2Rad);
            Assert.Equal(10f * scale, Quaternion.LookRotation(Player.m_lookDir).eulerAngles.y, 1);
        }

        [Theory]
        [InlineData("shield")]
        [InlineData("menu on")]
        public void Nothing_zooms_with_a_shield_or_an_open_menu(string state)
        {
            Start();
            // The shield goes in the right hand; the other case opens the menu instead.
            if (state == "shield") Player.m_rightItem = new ItemDrop.ItemData { m_shared = { m_itemType = ItemDrop.ItemData.ItemType.Shield } };
            else Run(state);
            Run("block on", "frames 20");
            Assert.Equal(68f, World.Camera.fieldOfView, 2);
            Assert.True(Player.m_blocking);
            Assert.Equal(1f, Player.GetAttackSpeedFactorMovement());
        }

        [Fact]
        public void Shots_leave_toward_the_crosshair_without_turning_the_body()
        {
            Start();
            World.Frames(1);
            // Yaws the look 20 degrees while the body still faces +z.
            Player.m_lookDir = Quaternion.Euler(0f, 20f, 0f) * Vector3.forward;
            World.Frames(1);
            // A post between the eye and the bow's spawn point pulls the spawn back behind it.
            World.Solid("Post", "piece", new Vector3(0.225f, 1.45f, 0.4f), Vector3.one * 0.06f);
            Run("fire");
            Vector3 eye = CameraTransform.position, target = Crosshair(eye, Player.m_lookDir);
            // The spawn point stays within 0.42 of the eye because it is pulled back behind the
            // post.
            Assert.True((Player.m_lastSpawnPoint - eye).magnitude < 0.42f);
            Near((target - Player.m_lastSpawnPoint).normalized, Player.m_lastAimDir, 0.01f);
            // The body keeps facing +z even though the shot went off at 20 degrees.
            Near(Vector3.forward, Player.transform.forward, 0.001f);
            Vector3 from = new(1f, 1f, 1f);
            // GetAimDir from any origin points at the same crosshair target.
            Near((target - from).normalized, Player.GetAimDir(from), 0.01f);
        }

        [Fact]
        public void Without_the_view_shots_keep_the_look_and_turn_the_body()
        {
            Start("[Camera]", "Enabled = false");
            World.Frames(1);
            Player.m_lookDir = Quaternion.Euler(0f, 20f, 0f) * Vector3.forward;
            Run("fire");
            Near(Player.m_lookDir, Player.m_lastAimDir, 0.001f);
            Near(Player.m_lookDir, Player.transform.forward, 0.001f);
        }

        [Fact]
        public void Manning_the_gun_raises_and_shifts_the_sight_zooms_sets_precision_and_aims_its_shot()
        {
            Start();
            World.Frames(1);
            Run("gun on", "block on", "frames 30");
            var gun = World.Gun;
            Assert.True(gun.Precision);
            Assert.Equal(68f * 0.67f, World.Camera.fieldOfView, 2);
            // The sight sits 1.6 + 0.08 + 0.22 = 1.9 above the attach point and 0.12 to the gun's
            // right, within 0.03.
            Near(gun.m_attachPoint.position + Vector3.up * (1.6f + 0.08f + 0.22f) + gun.transform.right * 0.12f, CameraTransform.position, 0.03f);
            Vector3 target = Crosshair(CameraTransform.position, Player.m_lookDir);
            Near((target - gun.m_muzzle.position).normalized, gun.Fire(), 0.01f);

            Run("block off", "frames 1");
            Assert.False(gun.Precision);
            // CapsLock turns the view off, after which the gun fires straight along its muzzle.
            Run("key CapsLock");
            Near(gun.m_muzzle.forward, gun.Fire(), 0.001f);
        }

        [Fact]
        public void An_assembly_without_a_recognised_gun_is_reported()
        {
            Start();
            // Patching the host's own assembly must log a warning that names it, and the HUD must
            // not count as a gun.
            MountedWeaponAim.Patch(new Harmony("tests"), typeof(World).Assembly, new ManualLogSource("tests"));
            Assert.Contains(Logs, log => log.Level == LogLevel.Warning && log.Text.Contains("Host"));
            Assert.False(MountedWeaponAim.IsGun(World.Hud));
        }
    }
}
