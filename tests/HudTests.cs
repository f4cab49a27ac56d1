/*
 * Checks the plug-in's changes to the HUD and the game camera: where the crosshair sits and when
 * it is hidden, how skill-up messages and effects appear, which object is hovered while a cart is
 * attached, and whether camera shake and the audio listener follow the view. Several tests then
 * turn the view off, with the toggle key or the config, and check that the game's own behaviour
 * comes back.
 */
using UnityEngine;
using Xunit;

namespace FirstPerson.Tests
{
    public class HudTests : HostTest
    {
        [Fact]
        public void Crosshair_sits_at_the_viewport_centre_hides_in_bed_seat_and_menus_and_is_restored()
        {
            Start();
            World.Camera.rect = new Rect(0f, 0f, 0.5f, 1f);
            World.Frames(2);
            var crosshair = World.Hud.m_crosshair;
            // The camera covers the left half of a 1920 × 1080 screen, so its centre is at 0.5 ×
            // 0.5 × 1920 = 480, 540.
            Near(new Vector3(480f, 540f, 0f), crosshair.transform.position, 0.01f);
            Assert.True(crosshair.enabled);
            foreach (string state in new[] { "menu", "bed", "seat" })
            {
                Run(state + " on", "frames 2");
                Assert.False(crosshair.enabled, state);
                Run(state + " off", "frames 2");
                Assert.True(crosshair.enabled, state);
            }
            Run("key CapsLock");
            // With the view off, the crosshair returns to the full-screen centre at 960.
            Near(new Vector3(960f, 540f, 0f), crosshair.transform.position, 0.01f);
            Assert.True(crosshair.enabled);
        }

        [Fact]
        public void Skill_up_goes_top_left_without_the_prefix_and_plays_at_the_player()
        {
            Start();
            World.Frames(1);
            Run("skillup");
            Assert.Equal(MessageHud.MessageType.TopLeft, MessageHud.instance.m_lastType);
            // The "$msg_skillup " prefix is dropped and the message moves from the centre to the
            // top left.
            Assert.Equal("Bows: 1", MessageHud.instance.m_lastText);
            // The effect is parented to the player, 0.15 above its position.
            Near(Player.transform.position + Vector3.up * 0.15f, Player.transform.Find("vfx_skillup(Clone)").position, 0.001f);
        }

        [Fact]
        public void Without_the_view_skill_up_stays_as_the_game_shows_it()
        {
            Start("[Camera]", "Enabled = false");
            World.Frames(1);
            Run("skillup");
            Assert.Equal(MessageHud.MessageType.Center, MessageHud.instance.m_lastType);
            Assert.Equal("$msg_skillup Bows: 1", MessageHud.instance.m_lastText);
            Assert.Null(Player.transform.Find("vfx_skillup(Clone)"));
        }

        [Fact]
        public void The_attached_cart_is_hovered_unless_something_interactable_is()
        {
            Start();
            World.Frames(1);
            Run("cart on", "frames 1");
            Assert.Same(World.Cart.gameObject, Player.GetHoverObject());
            // Something interactable 1.5 ahead at eye height wins over the cart.
            var pickable = Host.World.Solid("Pickable", "Default", new Vector3(0f, 1.6f, 1.5f), Vector3.one * 0.4f);
            pickable.gameObject.AddComponent<Pickable>();
            World.Frames(1);
            Assert.Same(pickable.gameObject, Player.GetHoverObject());
        }

        [Fact]
        public void The_rig_camera_gets_no_shake_and_the_listener_follows_it()
        {
            Start();
            World.Frames(2);
            Run("shake 1", "frames 1");
            // First person zeroes the shake intensity, and the listener sits on the camera.
            Assert.Equal(0f, Field<float>(World.GameCamera, "m_shakeIntensity"));
            var listener = CameraTransform.GetComponentInChildren<AudioListener>().transform;
            Near(CameraTransform.position, listener.position, 0.001f);

            Run("key CapsLock", "shake 1", "frames 1");
            // With the view off, the shake survives and the listener goes back to the head point.
            Assert.True(Field<float>(World.GameCamera, "m_shakeIntensity") > 0.9f);
            Near(Player.GetHeadPoint(), listener.position, 0.001f);
        }
    }
}
