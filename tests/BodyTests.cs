/*
 * Checks how the plug-in handles the player's body: a resting clone that appears only in bed or
 * seated, an overlay camera that draws the held bow and a trimmed arm mesh, the triangle filter in
 * MeshCutCaps.Trim, trigger boxes added to listed brush prefabs, and whether brush blocks the eye.
 * RestingClones reads private state through reflection, going from FirstPersonPlugin's static rig
 * field to its restingBody and then to its clones list. Those tests therefore depend on the exact
 * field names.
 */
using System.Collections.Generic;
using HarmonyLib;
using QuabeBex.FirstPerson;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace FirstPerson.Tests
{
    public class BodyTests : HostTest
    {
        /// <summary>
        /// Start must run first, because a null rig makes Field call GetType on null and throw.
        /// </summary>
        List<GameObject> RestingClones() =>
            Field<List<GameObject>>(Field<object>(AccessTools.Field(typeof(FirstPersonPlugin), "rig").GetValue(null), "restingBody"), "clones");

        [Fact]
        public void Resting_body_shows_in_bed_and_seated_and_hides_otherwise()
        {
            Start();
            var head = Player.m_head;
            // Adds a skinned hair renderer bound to the head bone, yet only one clone is expected,
            // and it shares the body model's mesh.
            var hair = Host.World.Child(head, "Hair", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
            hair.sharedMesh = Host.World.Box(Vector3.one * 0.2f);
            hair.bones = new[] { head };
            World.Frames(1);
            Assert.Empty(RestingClones());
            Run("bed on", "frames 1");
            var clone = Assert.Single(RestingClones()).GetComponent<SkinnedMeshRenderer>();
            Assert.Same(Player.GetComponent<VisEquipment>().m_bodyModel.sharedMesh, clone.sharedMesh);
            // The clone casts no shadows, because the shadow-only body already casts them.
            Assert.Equal(ShadowCastingMode.Off, clone.shadowCastingMode);
            Run("bed off", "frames 1");
            Assert.Empty(RestingClones());
            // Unity's bool conversion reports a destroyed object as false, which proves the clone
            // was destroyed and not just removed from the list.
            Assert.False(clone);
            Run("seat on", "frames 1");
            Assert.Single(RestingClones());
            // Leaving the seat while dodging still clears the clone.
            Run("seat off", "flag m_inDodge", "frames 1");
            Assert.Empty(RestingClones());
        }

        [Fact]
        public void Held_bow_and_the_left_lower_arm_are_drawn_in_the_overlay()
        {
            Start();
            World.Frames(3);
            var overlay = CameraTransform.Find("First-person viewmodel camera");
            Assert.True(overlay.GetComponent<Camera>().enabled);
            Assert.True(overlay.Find("Native equipment display").GetComponentInChildren<MeshRenderer>().enabled);
            var arms = overlay.Find("Native first-person body").GetComponent<SkinnedMeshRenderer>();
            // Submesh 0 of the arms keeps only the triangle (2, 3, 4).
            Assert.Equal(new[] { 2, 3, 4 }, arms.sharedMesh.GetTriangles(0));
        }

        [Fact]
        public void Trim_keeps_per_submesh_only_fully_visible_triangles_with_source_indices()
        {
            var source = new Mesh { vertices = new Vector3[5], subMeshCount = 2 };
            source.SetTriangles(new[] { 0, 1, 2, 1, 2, 3 }, 0);
            source.SetTriangles(new[] { 2, 3, 4, 0, 3, 4 }, 1);
            // The target starts as a copy, so it already has both submeshes.
            var target = Object.Instantiate(source);
            // Vertex 0 is hidden, so submesh 0 drops (0, 1, 2) and keeps (1, 2, 3), and submesh 1
            // keeps (2, 3, 4) and drops (0, 3, 4).
            MeshCutCaps.Trim(source, target, new[] { false, true, true, true, true }, false);
            Assert.Equal(new[] { 1, 2, 3 }, target.GetTriangles(0));
            Assert.Equal(new[] { 2, 3, 4 }, target.GetTriangles(1));
        }

        [Fact]
        public void A_listed_brush_prefab_without_a_collider_gets_one_trigger_box_once()
        {
            Start();
            var bush = World.Scene.GetPrefab("Bush01");
            var box = Assert.Single(bush.GetComponentsInChildren<BoxCollider>(true));
            Assert.True(box.isTrigger);
            Assert.Equal("Default_small", LayerMask.LayerToName(box.gameObject.layer));
            // The added box is a 1.2 × 1 × 1.2 trigger on the Default_small layer.
            Near(new Vector3(1.2f, 1f, 1.2f), box.size, 0.001f);
            Assert.Single(World.Scene.GetPrefab("RaspberryBush").GetComponentsInChildren<BoxCollider>(true));
            // Rock is not listed, so it gets no box.
            Assert.Empty(World.Scene.GetPrefab("Rock").GetComponentsInChildren<BoxCollider>(true));

            var second = new GameObject("second scene");
            // The second scene is built inactive so its prefab list is filled before its Awake
            // runs on activation.
            second.SetActive(false);
            second.AddComponent<ZNetScene>().m_prefabs.Add(bush);
            second.SetActive(true);
            // Registering the bush a second time must not add another box.
            Assert.Single(bush.GetComponentsInChildren<BoxCollider>(true));
        }

        [Theory]
        [InlineData("Bush01", false)]
        [InlineData("Rock", true)]
        public void Listed_brush_is_not_cover_for_the_eye(string prefab, bool cover)
        {
            Start();
            var obstacle = Object.Instantiate(World.Scene.GetPrefab(prefab));
            // A thin box just in front of the eye at a height of 1.3; only a rock there pushes the
            // camera below 1.55.
            obstacle.transform.position = new Vector3(0f, 1.3f, 0.05f);
            obstacle.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.1f, 0.5f);
            obstacle.SetActive(true);
            World.Frames(2);
            Assert.Equal(cover, CameraTransform.position.y < 1.55f);
        }
    }
}
