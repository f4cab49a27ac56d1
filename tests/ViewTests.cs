/*
 * Checks the view's life cycle. Loading binds the config and installs patches, and destroying the
 * plug-in removes them and restores the camera. Other tests cover the camera pose and overlay
 * culling, the states in which the game keeps its own camera, and entering or leaving through the
 * toggle key, the wheel and gamepad zoom. The rest cover the server lock, body alignment, and the
 * fallback when the rig cannot be built. Distance is a ref accessor to GameCamera's private
 * m_distance, so tests can assign the zoom distance directly.
 */
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using QuabeBex.FirstPerson;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Vector3 = UnityEngine.Vector3;

namespace FirstPerson.Tests
{
    public class ViewTests : HostTest
    {
        static readonly AccessTools.FieldRef<GameCamera, float> Distance = AccessTools.FieldRefAccess<GameCamera, float>("m_distance");

        [Fact]
        public void Load_binds_settings_installs_patches_and_destroy_undoes_them()
        {
            Start("[Camera]", "VerticalFov = 120");
            string text = File.ReadAllText(ConfigFile);
            // The 120 written to the file is not kept: after loading, the file reads 90 along with
            // the other defaults.
            foreach (string line in new[] { "VerticalFov = 90", "Toggle = CapsLock", "FieldOfViewFraction = 0.67", "GamepadZoom = False", "RequireFirstPerson = False", "AlignBodyToLook = True" })
                Assert.Contains(line, text);
            var update = AccessTools.Method(typeof(GameCamera), "UpdateCamera");
            Assert.Contains(FirstPersonPlugin.Id, Harmony.GetPatchInfo(update).Owners);
            World.Frames(2);
            Assert.True(World.FirstPersonOn);

            UnityEngine.Object.Destroy(World.Plugin);
            // GetPatchInfo may return null once no patches remain, hence the empty fallback.
            Assert.DoesNotContain(FirstPersonPlugin.Id, (IEnumerable<string>)Harmony.GetPatchInfo(update)?.Owners ?? new List<string>());
            Assert.False(World.FirstPersonOn);
            // The main camera gets back a mask of -1, meaning every layer.
            Assert.Equal(-1, World.Camera.cullingMask);
            World.Frames(1);
            // A z below -3 shows the camera is back behind the player.
            Assert.True(CameraTransform.position.z < -3f);
        }

        [Fact]
        public void First_person_poses_the_camera_at_the_eye_hides_the_body_and_makes_the_overlay()
        {
            Start();
            World.Frames(3);
            Near(Player.GetEyePoint(), CameraTransform.position, 0.12f);
            Assert.Equal(68f, World.Camera.fieldOfView, 2);
            // The body stays in the scene only as a shadow caster.
            Assert.Equal(ShadowCastingMode.ShadowsOnly, Player.GetComponent<VisEquipment>().m_bodyModel.shadowCastingMode);
            var overlay = CameraTransform.Find("First-person viewmodel camera").GetComponent<Camera>();
            // The overlay draws exactly one layer, and the main camera does not draw that layer.
            Assert.Equal(1, BitOperations.PopCount((uint)overlay.cullingMask));
            Assert.Equal(0, World.Camera.cullingMask & overlay.cullingMask);
        }

        [Theory]
        [InlineData("flag m_dead")]
        [InlineData("flag m_teleporting")]
        [InlineData("flag m_intro")]
        [InlineData("flag m_cutscene")]
        [InlineData("freefly")]
        public void The_game_keeps_its_camera_when(string state)
        {
            Start();
            World.Frames(2);
            Run(state, "frames 1");
            Assert.False(World.FirstPersonOn);
            Assert.Equal(ShadowCastingMode.On, Player.GetComponent<VisEquipment>().m_bodyModel.shadowCastingMode);
        }

        [Fact]
        public void Toggle_key_flips_the_view_and_saves_it()
        {
            Start();
            World.Frames(1);
            Run("key CapsLock");
            Assert.False(World.FirstPersonOn);
            // Toggling is written back to the config file.
            Assert.Contains("Enabled = False", File.ReadAllText(ConfigFile));
            Run("key CapsLock");
            Assert.True(World.FirstPersonOn);
        }

        [Fact]
        public void Inward_wheel_enters_only_near_the_minimum_distance()
        {
            Start("[Camera]", "Enabled = false");
            // At the starting distance, an inward wheel step of 0.05 leaves the view off.
            Run("wheel 0.05");
            Assert.False(World.FirstPersonOn);
            Distance(World.GameCamera) = 1.3f;
            Run("wheel 0.05");
            Assert.True(World.FirstPersonOn);
            // Entering from a distance of 1.3 sets the distance to 1.
            Assert.Equal(1f, Distance(World.GameCamera));
        }

        [Fact]
        public void Gamepad_zoom_out_leaves_once_per_press_and_zoom_in_enters_at_the_minimum()
        {
            Start("[Camera]", "GamepadZoom = true");
            ZInput.GamepadActive = true;
            // Zoom-out is held from the first frame, so the view starts off at a distance of 1.6 +
            // 0.1 = 1.7.
            ZInput.ButtonsHeld.UnionWith(new[] { "JoyAltKeys", "JoyCamZoomOut" });
            World.Frames(1);
            Assert.False(World.FirstPersonOn);
            Assert.Equal(1.6f + 0.1f, Distance(World.GameCamera), 4);
            // Entered by the key while zoom-out is still held: the latch keeps the view.
            Run("key CapsLock", "frames 2");
            Assert.True(World.FirstPersonOn);
            // Releasing and pressing again counts as a new press, and that press leaves the view.
            ZInput.ButtonsHeld.Remove("JoyCamZoomOut");
            World.Frames(1);
            ZInput.ButtonsHeld.Add("JoyCamZoomOut");
            World.Frames(1);
            Assert.False(World.FirstPersonOn);
            ZInput.ButtonsHeld.Remove("JoyCamZoomOut");
            ZInput.ButtonsHeld.Add("JoyCamZoomIn");
            World.Frames(1);
            Assert.False(World.FirstPersonOn);
            // Zoom-in only enters once the distance reaches 1.
            Distance(World.GameCamera) = 1f;
            World.Frames(1);
            Assert.True(World.FirstPersonOn);
        }

        [Fact]
        public void Server_lock_forces_the_view_freezes_the_preference_and_refuses_free_fly()
        {
            Start("[Camera]", "Enabled = false", "[Server]", "RequireFirstPerson = true");
            World.Frames(1);
            Assert.True(World.FirstPersonOn);
            // Neither the toggle key nor free fly can leave the view, and the saved preference
            // stays False.
            Run("key CapsLock", "freefly", "frames 1");
            Assert.True(World.FirstPersonOn);
            Assert.False(Field<bool>(World.GameCamera, "m_freeFly"));
            Assert.Contains("Enabled = False", File.ReadAllText(ConfigFile));
            Assert.Contains(Logs, log => log.Text.Contains("requires first person"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Body_turns_to_the_look_yaw_when_the_view_starts_if_set(bool align)
        {
            Start("[Movement]", $"AlignBodyToLook = {align}");
            // The look points toward +x, so with alignment the body turns to face right and the
            // downward pitch is ignored.
            Player.m_lookDir = new Vector3(1f, -0.5f, 0f);
            World.Frames(1);
            Near(align ? Vector3.right : Vector3.forward, Player.transform.forward, 0.01f);
        }

        [Fact]
        public void A_rig_failure_is_logged_once_and_the_game_camera_takes_over()
        {
            // Fills every free layer from 8 to 31 in LayerMask's private Names table so the rig
            // finds no layer for the overlay.
            var names = (Dictionary<int, string>)typeof(LayerMask).GetField("Names", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var taken = new List<int>();
            // TryAdd records only the layers this test added, so the finally block removes exactly
            // those.
            for (int layer = 8; layer < 32; layer++) if (names.TryAdd(layer, "taken")) taken.Add(layer);
            try
            {
                Start();
                World.Frames(1);
                Assert.False(World.FirstPersonOn);
                Assert.Contains("Enabled = False", File.ReadAllText(ConfigFile));
                Assert.True(CameraTransform.position.z < -3f);
                Run("key CapsLock", "frames 2");
                // Retrying with the toggle key produces no second error, because the failure is
                // logged only once.
                Assert.Single(Logs, log => log.Level == LogLevel.Error);
            }
            finally
            {
                foreach (int layer in taken) names.Remove(layer);
            }
        }
    }
}
