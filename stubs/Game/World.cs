// Stand-in for the game's camera, HUD, menus, input, network scene and world objects (the game
// itself is not available). Input and menu state are plain values that the example host sets.
// Called members only; patched methods are kept from inlining and do the plain thing their name says.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_minDistance = 1f, m_maxDistance = 6f, m_zoomSens = 10f, m_fov = 65f;
    public Camera m_skyCamera;
    const float GamepadZoomStep = 0.1f;
    float m_distance = 4f;
    bool m_freeFly;
    bool m_waterClipping = true;
    float m_shakeIntensity;
    AudioListener m_listner;

    void Awake()
    {
        instance = this;
        m_listner = GetComponentInChildren<AudioListener>();
    }

    void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
        UpdateListner();
    }

    // Places the camera behind the player's head at m_distance (moved by the wheel and gamepad zoom)
    // along the look, raised by any shake.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateCamera(float dt)
    {
        var player = Player.m_localPlayer;
        if (!player || m_freeFly) return;
        // Gamepad zoom: with JoyAltKeys held, a held JoyCamZoomIn or JoyCamZoomOut moves a fixed step a frame.
        if (ZInput.IsGamepadActive() && ZInput.GetButton("JoyAltKeys"))
        {
            if (ZInput.GetButton("JoyCamZoomOut")) m_distance += GamepadZoomStep;
            if (ZInput.GetButton("JoyCamZoomIn")) m_distance -= GamepadZoomStep;
        }
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens, m_minDistance, m_maxDistance);
        m_shakeIntensity = Mathf.Max(0f, m_shakeIntensity - dt);
        Vector3 look = player.GetLookDir();
        transform.SetPositionAndRotation(player.GetHeadPoint() - look * m_distance + Vector3.up * (m_shakeIntensity * 0.05f),
            Quaternion.LookRotation(look, Vector3.up));
        GetComponent<Camera>().fieldOfView = m_fov;
    }

    // The listener hears from the player's head.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateListner()
    {
        if (m_listner && Player.m_localPlayer) m_listner.transform.position = Player.m_localPlayer.GetHeadPoint();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleFreeFly() => m_freeFly = !m_freeFly;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        if (Vector3.Distance(point, transform.position) < range) m_shakeIntensity = Mathf.Max(m_shakeIntensity, strength);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class DepthOfField : MonoBehaviour { }

public class GraphicsSettingsManager
{
    public static GraphicsSettingsManager Instance { get; set; }
    public bool m_depthOfField = true;
}

public class CameraEffects : MonoBehaviour
{
    DepthOfField m_dof;
    void Awake() => m_dof = GetComponent<DepthOfField>();
    void ApplySettings()
    {
        if (m_dof) m_dof.enabled = GraphicsSettingsManager.Instance.m_depthOfField;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public static bool m_pieceSelectionVisible, m_radialOpen;
    public Image m_crosshair;
    public bool m_userHidden;

    void Awake() => instance = this;
    void Update() => UpdateCrosshair(Player.m_localPlayer, 0f);

    // The crosshair shows while there is a player and the HUD is shown.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        m_crosshair.enabled = player && IsVisible();
    }

    public bool IsVisible() => !m_userHidden;
    public static bool IsPieceSelectionVisible() => m_pieceSelectionVisible;
    public static bool InRadial() => m_radialOpen;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public MessageType m_lastType;
    public string m_lastText = "";
    void Awake() => instance = this;
    public void ShowMessage(MessageType type, string text) { m_lastType = type; m_lastText = text; }
}

public class InventoryGui { public static bool m_visible; public static bool IsVisible() => m_visible; }
public class StoreGui { public static bool m_visible; public static bool IsVisible() => m_visible; }
public class Menu { public static bool m_visible; public static bool IsVisible() => m_visible; }
public class Minimap { public static bool m_open; public static bool IsOpen() => m_open; }
public class TextInput { public static bool m_visible; public static bool IsVisible() => m_visible; }
public class Console { public static bool m_visible; public static bool IsVisible() => m_visible; }
public class UnifiedPopup { public static bool m_visible; public static bool IsVisible() => m_visible; }

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    void Awake() => instance = this;
    public bool HasFocus() => m_focused;
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_visible;
    void Awake() => instance = this;
    public bool IsVisible() => m_visible;
}

// Input as this frame's state: keys held and pressed, buttons held, wheel and mouse movement.
public class ZInput
{
    public static readonly HashSet<KeyCode> KeysHeld = new(), KeysDown = new();
    public static readonly HashSet<string> ButtonsHeld = new();
    public static float MouseScroll;
    public static Vector2 MouseDelta;
    public static bool GamepadActive;
    public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => KeysHeld.Contains(key) || KeysDown.Contains(key);
    public static bool GetButton(string name) => ButtonsHeld.Contains(name);
    public static float GetMouseScrollWheel() => MouseScroll;
    public static Vector2 GetMouseDelta() => MouseDelta;
    public static bool IsGamepadActive() => GamepadActive;

    // Ends a frame: presses, the wheel and mouse movement are spent; held keys stay held.
    public static void EndFrame()
    {
        KeysHeld.UnionWith(KeysDown);
        KeysDown.Clear();
        MouseScroll = 0f;
        MouseDelta = Vector2.zero;
    }
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
}

public class ZDO
{
    readonly Dictionary<string, long> longs = new();
    public ZDOID m_uid;
    public long GetLong(string name, long defaultValue = 0L) => longs.TryGetValue(name, out var v) ? v : defaultValue;
    public void Set(string name, long value) => longs[name] = value;
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
}

// The registry of prefabs by name, filled when the scene awakes.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    readonly Dictionary<string, GameObject> m_namedPrefabs = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name] = prefab;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out var prefab) ? prefab : null;
}

public static class Utils
{
    // A prefab's name without the "(Clone)" suffix that instances carry.
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOf('(');
        return (cut >= 0 ? name[..cut] : name).Trim();
    }

    // Depth-first search below the parent for a transform of that name.
    public static Transform FindChild(Transform parent, string name)
    {
        foreach (Transform child in parent)
        {
            if (child.name == name) return child;
            if (FindChild(child, name) is { } found) return found;
        }
        return null;
    }
}

public static class StringExtensionMethods
{
    // A hash that stays the same between runs (FNV-1a).
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public interface Interactable { }

public interface IDoodadController
{
    Component GetControlledComponent();
}

public class Vagon : MonoBehaviour
{
    static List<Vagon> m_instances = new();
    public Character m_attachedTo;
    void Awake() => m_instances.Add(this);
    void OnDestroy() => m_instances.Remove(this);
    public bool IsAttached(Character character) => m_attachedTo && m_attachedTo == character;
}

public class Plant : MonoBehaviour { }
public class Pickable : MonoBehaviour, Interactable { }
public class Destructible : MonoBehaviour { }
public class Piece : MonoBehaviour { }
