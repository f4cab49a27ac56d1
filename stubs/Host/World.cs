// Example host: does the game's and the loader's part and no more. It loads the stand-in
// mounted-weapon plug-in and then the first-person plug-in as the loader does, then builds a small
// scene: a prefab registry with natural brush, ground and a wall, a local player with a skinned
// body and a bow in hand, a camera, a HUD, a mounted gun, a bed and a chair.
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using FieldArtilleryStandIn;
using QuabeBex.FirstPerson;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.UI;

namespace Host
{
    public sealed class World
    {
        public const float FrameTime = 1f / 60f;
        public readonly BaseUnityPlugin Plugin;
        public readonly ZNetScene Scene;
        public readonly Player Player;
        public readonly GameCamera GameCamera;
        public readonly Camera Camera;
        public readonly Hud Hud;
        public readonly MountedBallista Gun;
        public readonly Transform Bed, Chair;
        public Vagon Cart;

        public World(string configFolder)
        {
            Paths.ConfigPath = configFolder;
            var manager = new GameObject("BepInEx_Manager");
            Chainloader.LoadPlugin(typeof(FieldArtilleryPlugin), manager);
            Plugin = Chainloader.LoadPlugin(typeof(FirstPersonPlugin), manager);

            GraphicsSettingsManager.Instance = new GraphicsSettingsManager();
            var registry = new GameObject("_NetScene");
            registry.SetActive(false);
            Scene = registry.AddComponent<ZNetScene>();
            Scene.m_prefabs.Add(Prefab<Destructible>("Bush01", "Default", false));
            Scene.m_prefabs.Add(Prefab<Pickable>("RaspberryBush", "Default", true));
            Scene.m_prefabs.Add(Prefab<Destructible>("Rock", "static_solid", false));
            registry.SetActive(true);
            Solid("Ground", "terrain", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
            Solid("Wall", "piece", new Vector3(0f, 1.5f, 12f), new Vector3(12f, 3f, 0.5f));

            Player = BuildPlayer();
            Player.m_localPlayer = Player;
            GameCamera = BuildCamera(out Camera);
            var hud = new GameObject("Hud");
            Hud = hud.AddComponent<Hud>();
            Hud.m_crosshair = Child(hud.transform, "crosshair", new Vector3(Screen.width / 2f, Screen.height / 2f, 0f)).gameObject.AddComponent<Image>();
            hud.AddComponent<MessageHud>();
            hud.AddComponent<Chat>();
            hud.AddComponent<TextViewer>();

            var gun = new GameObject("Ballista");
            gun.transform.position = new Vector3(3f, 0f, 2f);
            Gun = gun.AddComponent<MountedBallista>();
            Gun.m_muzzle = Child(gun.transform, "Muzzle", new Vector3(0f, 1.4f, 0.8f));
            Gun.m_attachPoint = Child(gun.transform, "Seat", new Vector3(0f, 0f, -0.6f));
            Bed = Furniture("Bed", new Vector3(-3f, 0f, 0f), new Vector3(0f, 0.45f, 0f), new Vector3(1f, 0.4f, 2f));
            Chair = Furniture("Chair", new Vector3(-3f, 0f, 4f), new Vector3(0f, 0.5f, 0f), new Vector3(0.5f, 0.45f, 0.5f));
        }

        public static Transform Child(Transform parent, string name, Vector3 local)
        {
            var child = new GameObject(name) { layer = parent.gameObject.layer }.transform;
            child.SetParent(parent, false);
            child.localPosition = local;
            return child;
        }

        public static BoxCollider Solid(string name, string layer, Vector3 position, Vector3 size)
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            go.transform.position = position;
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            return box;
        }

        public static Mesh Box(Vector3 size)
        {
            var mesh = new Mesh();
            mesh.vertices = Enumerable.Range(0, 8).Select(i => Vector3.Scale(size * 0.5f,
                new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))).ToArray();
            mesh.SetTriangles(new[] { 0, 1, 2, 1, 3, 2, 4, 6, 5, 5, 6, 7 }, 0);
            return mesh;
        }

        static GameObject Prefab<T>(string name, string layer, bool withCollider) where T : Component, new()
        {
            var prefab = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            prefab.SetActive(false);
            prefab.AddComponent<T>();
            prefab.AddComponent<MeshFilter>().sharedMesh = Box(new Vector3(1.2f, 1f, 1.2f));
            prefab.AddComponent<MeshRenderer>();
            if (withCollider) prefab.AddComponent<BoxCollider>();
            return prefab;
        }

        Transform Furniture(string name, Vector3 position, Vector3 attach, Vector3 size)
        {
            var box = Solid(name, "piece", position, size);
            box.center = new Vector3(0f, size.y / 2f, 0f);
            box.gameObject.AddComponent<Piece>();
            return Child(box.transform, "attach", attach);
        }

        Player BuildPlayer()
        {
            var root = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
            root.SetActive(false);
            var player = root.AddComponent<Player>();
            root.AddComponent<Skills>();
            root.AddComponent<ZNetView>().m_zdo = new ZDO { m_uid = new ZDOID { UserID = 1, ID = 1 } };
            var body = root.AddComponent<BoxCollider>();
            body.center = new Vector3(0f, 0.9f, 0f);
            body.size = new Vector3(0.6f, 1.8f, 0.6f);

            var visual = Child(root.transform, "Visual", Vector3.zero);
            visual.gameObject.AddComponent<Animator>();
            var armature = Child(visual, "Armature", Vector3.zero);
            var hips = Child(armature, "Hips", new Vector3(0f, 0.9f, 0f));
            var spine = Child(hips, "Spine", new Vector3(0f, 0.3f, 0f));
            var head = Child(spine, "Head", new Vector3(0f, 0.3f, 0f));
            player.m_head = head;
            player.m_eye = Child(head, "Eye", new Vector3(0f, 0.1f, 0.1f));
            Transform[] bones = { hips, spine, head, null, null, null, null, null, null };
            for (int side = 0; side < 2; side++)
            {
                string prefix = side == 0 ? "Left" : "Right";
                float x = side == 0 ? -1f : 1f;
                bones[3 + side * 3] = Child(spine, prefix + "Arm", new Vector3(0.2f * x, 0.25f, 0f));
                bones[4 + side * 3] = Child(bones[3 + side * 3], prefix + "ForeArm", new Vector3(0.05f, -0.25f, 0.1f));
                bones[5 + side * 3] = Child(bones[4 + side * 3], prefix + "Hand", new Vector3(0f, 0f, 0.25f));
            }
            // Torso, then per arm an elbow, a wrist and two hand vertices; each hand's triangle
            // lies on the lower arm and the rest joins it to the body.
            var mesh = new Mesh { name = "body" };
            mesh.vertices = new[] { spine.position, bones[3].position, bones[4].position, bones[5].position, bones[5].position + Vector3.forward * 0.05f,
                bones[6].position, bones[7].position, bones[8].position, bones[8].position + Vector3.forward * 0.05f };
            mesh.boneWeights = new[] { 1, 3, 4, 5, 5, 6, 7, 8, 8 }.Select(b => new BoneWeight { boneIndex0 = b, weight0 = 1f }).ToArray();
            mesh.bindposes = bones.Select(b => b.worldToLocalMatrix).ToArray();
            mesh.SetTriangles(new[] { 0, 1, 2, 1, 2, 3, 2, 3, 4, 0, 5, 6, 5, 6, 7, 6, 7, 8 }, 0);
            var skin = Child(visual, "body", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = mesh; skin.bones = bones; skin.rootBone = hips;
            skin.localBounds = new Bounds(new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 1f));

            var equipment = root.AddComponent<VisEquipment>();
            equipment.m_bodyModel = skin; equipment.m_leftHand = bones[5]; equipment.m_rightHand = bones[8];
            var bow = new GameObject("Bow");
            bow.AddComponent<MeshFilter>().sharedMesh = Box(new Vector3(0.05f, 1.2f, 0.1f));
            bow.AddComponent<MeshRenderer>();
            player.m_leftItem = new ItemDrop.ItemData
            {
                m_dropPrefab = bow,
                m_shared = { m_name = "Bow", m_itemType = ItemDrop.ItemData.ItemType.Bow, m_skillType = Skills.SkillType.Bows,
                    m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_bowDraw = true } },
            };
            player.m_skillLevelupEffects.m_effectPrefabs.Add(new GameObject("vfx_skillup"));
            root.SetActive(true);
            return player;
        }

        GameCamera BuildCamera(out Camera camera)
        {
            var go = new GameObject("Main Camera");
            go.SetActive(false);
            camera = go.AddComponent<Camera>();
            go.AddComponent<PostProcessingBehaviour>().profile = new PostProcessingProfile
            {
                motionBlur = { enabled = true }, chromaticAberration = { enabled = true },
                antialiasing = { enabled = true, settings = { method = AntialiasingModel.Method.Taa } },
            };
            go.AddComponent<DepthOfField>();
            go.AddComponent<CameraEffects>();
            Child(go.transform, "Listener", Vector3.zero).gameObject.AddComponent<AudioListener>();
            var gameCamera = go.AddComponent<GameCamera>();
            gameCamera.m_skyCamera = new GameObject("Sky Camera").AddComponent<Camera>();
            go.SetActive(true);
            return gameCamera;
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                EngineLoop.Frame(FrameTime);
                ZInput.EndFrame();
            }
        }

        // Seats the player at an attach point, as using the furniture or the gun does.
        public void Attach(Transform point, IDoodadController controller = null, bool bed = false)
        {
            Player.m_attached = point;
            Player.m_attachPoint = point;
            Player.m_doodadController = controller;
            Player.m_inBed = bed;
            if (point) Player.transform.SetPositionAndRotation(point.position, point.rotation);
        }

        public void AttachCart(bool attached)
        {
            if (!attached) { Object.Destroy(Cart.gameObject); Cart = null; return; }
            var box = Solid("Cart", "vehicle", Player.transform.TransformPoint(new Vector3(0f, 0.5f, -1.6f)), new Vector3(1.2f, 1f, 1.6f));
            Cart = box.gameObject.AddComponent<Vagon>();
            Cart.m_attachedTo = Player;
        }

        public bool FirstPersonOn => Camera.transform.Find("First-person viewmodel camera");
    }
}
