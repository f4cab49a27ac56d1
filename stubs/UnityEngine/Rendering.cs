// Stand-in for the Unity engine's cameras, renderers, meshes, particles, animator and audio listener
// (UnityEngine is not available outside the engine). They hold the state the engine would draw
// from and do the maths on it (camera projection, mesh data, renderer bounds); nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Keeps camera, renderer, mesh, particle and post-processing settings as plain data for other
    /// code to read and write. Cameras compute projection, viewport rays and viewport points from
    /// their transform, and renderer bounds come from the mesh or from the set local bounds through
    /// the transform.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1 }
    public enum StereoTargetEyeMask { None = 0, Both = 3 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum HumanBodyBones { Hips = 0, Spine = 7, Head = 10 }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 = 4 }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera camera);
        public static CameraCallback onPreCull;
        Matrix4x4? customWorldToCamera;
        public int cullingMask = -1;
        public float nearClipPlane = 0.3f, farClipPlane = 1000f, fieldOfView = 60f, depth;
        public Rect rect = new(0f, 0f, 1f, 1f);
        public int targetDisplay;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public DepthTextureMode depthTextureMode;
        public bool useOcclusionCulling = true;
        public StereoTargetEyeMask stereoTargetEye = StereoTargetEyeMask.Both;
        float? customAspect;
        public Rect pixelRect => new(rect.x * Screen.width, rect.y * Screen.height, rect.width * Screen.width, rect.height * Screen.height);
        public float aspect { get => customAspect ?? pixelRect.width / pixelRect.height; set => customAspect = value; }
        public void CopyFrom(Camera other)
        {
            cullingMask = other.cullingMask; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            fieldOfView = other.fieldOfView; depth = other.depth; rect = other.rect; targetDisplay = other.targetDisplay;
            clearFlags = other.clearFlags; depthTextureMode = other.depthTextureMode; useOcclusionCulling = other.useOcclusionCulling;
            stereoTargetEye = other.stereoTargetEye; customAspect = other.customAspect;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
        // Camera space looks down -z, as in the engine.
        public Matrix4x4 worldToCameraMatrix
        {
            get => customWorldToCamera ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix;
            set => customWorldToCamera = value;
        }
        public void ResetWorldToCameraMatrix() => customWorldToCamera = null;
        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
        public Ray ViewportPointToRay(Vector3 point)
        {
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 local = new((2f * point.x - 1f) * tan * aspect, (2f * point.y - 1f) * tan, 1f);
            return new Ray(transform.position, transform.rotation * local);
        }
        public Vector3 WorldToViewportPoint(Vector3 world)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new(0.5f + 0.5f * local.x / (local.z * tan * aspect), 0.5f + 0.5f * local.y / (local.z * tan), local.z);
        }
    }

    public class AudioListener : Behaviour { }

    public class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode;
        // Bones are found by their humanoid name among the animated children.
        public Transform GetBoneTransform(HumanBodyBones bone) =>
            GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == bone.ToString());
    }

    public class Material : Object { }

    public class MaterialPropertyBlock
    {
        /// <summary>
        /// Holds only named float values; Unity's block also stores colours, vectors, matrices and
        /// textures. Values set here reach no material.
        /// </summary>
        internal readonly Dictionary<string, float> Values = new();
    }

    public class Renderer : Behaviour
    {
        readonly Dictionary<string, float> properties = new();
        public bool forceRenderingOff;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material[] sharedMaterials = Array.Empty<Material>();
        protected virtual Bounds LocalBounds => default;
        public Bounds bounds => Bounds.FromCorners(transform.localToWorldMatrix, LocalBounds);
        public void GetPropertyBlock(MaterialPropertyBlock block)
        {
            block.Values.Clear();
            foreach (var p in properties) block.Values[p.Key] = p.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock block)
        {
            properties.Clear();
            foreach (var p in block.Values) properties[p.Key] = p.Value;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class MeshRenderer : Renderer
    {
        protected override Bounds LocalBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        readonly Dictionary<int, float> blendShapes = new();
        public Mesh sharedMesh;
        public Transform[] bones = Array.Empty<Transform>();
        public Transform rootBone;
        public Bounds localBounds;
        public bool updateWhenOffscreen;
        public SkinQuality quality;
        protected override Bounds LocalBounds => localBounds;
        public float GetBlendShapeWeight(int index) => blendShapes.TryGetValue(index, out var w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float weight) => blendShapes[index] = weight;
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        Vector3[] vertexData = Array.Empty<Vector3>();
        readonly List<int[]> submeshes = new() { Array.Empty<int>() };
        public Matrix4x4[] bindposes = Array.Empty<Matrix4x4>();
        public BoneWeight[] boneWeights = Array.Empty<BoneWeight>();
        public bool isReadable = true;
        public int blendShapeCount;
        public Bounds bounds;
        public Vector3[] vertices { get => (Vector3[])vertexData.Clone(); set { vertexData = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int vertexCount => vertexData.Length;
        public int subMeshCount
        {
            get => submeshes.Count;
            set { while (submeshes.Count < value) submeshes.Add(Array.Empty<int>()); submeshes.RemoveRange(value, submeshes.Count - value); }
        }
        public int[] GetTriangles(int submesh) => (int[])submeshes[submesh].Clone();
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (triangles.Any(i => i < 0 || i >= vertexData.Length)) throw new ArgumentException("Triangle index out of range.");
            submeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public void RecalculateBounds()
        {
            bounds = vertexData.Length == 0 ? default : new Bounds(vertexData[0], Vector3.zero);
            foreach (var v in vertexData) bounds.Encapsulate(new Bounds(v, Vector3.zero));
        }
        protected override Object Clone()
        {
            var copy = new Mesh { vertexData = vertexData, bindposes = (Matrix4x4[])bindposes.Clone(), boneWeights = (BoneWeight[])boneWeights.Clone(),
                isReadable = isReadable, blendShapeCount = blendShapeCount, bounds = bounds, name = name };
            copy.submeshes.Clear();
            copy.submeshes.AddRange(submeshes);
            return copy;
        }
    }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }

    public class ParticleSystem : Component
    {
        bool loop = true, playOnAwake = true;
        ParticleSystemSimulationSpace space;
        public bool isPlaying { get; private set; }
        public MainModule main => new(this);
        /// <summary>
        /// Only sets isPlaying: withChildren is ignored and nothing is emitted. Unity's Play also
        /// starts child particle systems when withChildren is true.
        /// </summary>
        public void Play(bool withChildren = true) => isPlaying = true;
        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public bool loop { get => system.loop; set => system.loop = value; }
            public bool playOnAwake { get => system.playOnAwake; set => system.playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => system.space; set => system.space = value; }
        }
    }

    public class ParticleSystemRenderer : Renderer { }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour { }
}

namespace UnityEngine.PostProcessing
{
    public class PostProcessingModel
    {
        public bool enabled;
    }

    public class MotionBlurModel : PostProcessingModel { }
    public class ChromaticAberrationModel : PostProcessingModel { }

    public class AntialiasingModel : PostProcessingModel
    {
        public enum Method { Fxaa, Taa }
        public struct Settings { public Method method; }
        public Settings settings;
    }

    public class PostProcessingProfile : ScriptableObject
    {
        public MotionBlurModel motionBlur = new();
        public AntialiasingModel antialiasing = new();
        public ChromaticAberrationModel chromaticAberration = new();
        protected override Object Clone() => new PostProcessingProfile
        {
            name = name,
            motionBlur = new() { enabled = motionBlur.enabled },
            antialiasing = new() { enabled = antialiasing.enabled, settings = antialiasing.settings },
            chromaticAberration = new() { enabled = chromaticAberration.enabled },
        };
    }

    public class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;
    }
}
