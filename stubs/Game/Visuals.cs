// Stand-in for the game's camera and look pieces (GameCamera, VisEquipment, ZSyncAnimation, RandomAnimation,
// MeleeWeaponTrail, GuiBar, ZSFX, TimedDestruction), a few marker components (Ship, Chair, TombStone) and Utils:
// plain behaviour, only what the mod uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

// The third-person camera: m_distance behind the local player's head along its look direction (pulled in
// when something solid is in the way, zoomed with the mouse wheel), shaken by AddShake.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }

    public float m_minDistance = 1f;
    public float m_maxDistance = 8f;
    public float m_zoomSens = 10f;
    public float m_fov = 65f;
    public float m_raycastWidth = 0.35f;
    public int m_blockCameraMask;

    private float m_distance = 4f;
    private Camera m_camera;
    private Camera m_skyCamera;
    private float m_shake;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        m_blockCameraMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        UpdateMouseCapture();
        Player p = Player.m_localPlayer;
        if (p == null) return;
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens, m_minDistance, m_maxDistance);
        Vector3 eye = p.GetHeadPoint();
        Vector3 dir = p.GetLookDir();
        float dist = m_distance;
        if (Physics.SphereCast(eye, m_raycastWidth, -dir, out RaycastHit hit, m_distance, m_blockCameraMask, QueryTriggerInteraction.Ignore))
            dist = Mathf.Max(0.3f, hit.distance - 0.1f);
        Vector3 pos = eye - dir * dist;
        if (m_shake > 0f)
        {
            pos += UnityEngine.Random.insideUnitSphere * (m_shake * 0.05f);
            m_shake = Mathf.Max(0f, m_shake - Time.deltaTime * 10f);
        }
        transform.position = pos;
        transform.rotation = Quaternion.LookRotation(dir);
        if (m_camera != null) m_camera.fieldOfView = m_fov;
        if (m_skyCamera != null) m_skyCamera.fieldOfView = m_fov;
    }

    // The cursor is free while a menu, the inventory, the console, a text box or the map is open.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible() || InventoryGui.IsVisible() || global::Console.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        if (free) ZCursor.Show();
        else ZCursor.Hide();
    }

    // A shake felt within range of the point, weaker with distance.
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        Player p = Player.m_localPlayer;
        if (p == null || range <= 0f) return;
        float d = Vector3.Distance(point, p.transform.position);
        if (d > range) return;
        m_shake = Mathf.Max(m_shake, strength * (1f - d / range));
    }
}

// What a humanoid holds, shown in its hands; items put away hang on its back.
public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public Transform m_leftHand;
    public Transform m_backTool;

    private Humanoid m_humanoid;
    private int m_rightHash, m_leftHash, m_backHash;
    private GameObject m_rightInstance, m_leftInstance, m_backInstance;

    private void Awake() => m_humanoid = GetComponent<Humanoid>();

    private void LateUpdate()
    {
        if (m_humanoid == null) return;
        Swap(ref m_rightHash, ref m_rightInstance, Hash(m_humanoid.m_rightItem), h => AttachItem(h, m_rightHand));
        Swap(ref m_leftHash, ref m_leftInstance, Hash(m_humanoid.m_leftItem), h => AttachItem(h, m_leftHand));
        Swap(ref m_backHash, ref m_backInstance, Hash(m_humanoid.m_hiddenRightItem), h => AttachBackItem(h, 0, true));
    }

    private static int Hash(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;

    private static void Swap(ref int current, ref GameObject instance, int hash, Func<int, GameObject> attach)
    {
        if (hash == current) return;
        current = hash;
        if (instance != null) Destroy(instance);
        instance = hash != 0 ? attach(hash) : null;
    }

    private GameObject AttachItem(int hash, Transform joint) => Attach(hash, joint != null ? joint : transform);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject AttachBackItem(int hash, int variant, bool rightHand) => Attach(hash, m_backTool != null ? m_backTool : transform);

    // A copy of the item prefab's "attach" child (or an empty object named after the item) on the joint.
    private static GameObject Attach(int hash, Transform joint)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        if (prefab == null) return null;
        Transform attach = prefab.transform.Find("attach");
        GameObject go = attach != null ? Instantiate(attach.gameObject, joint, false) : new GameObject(prefab.name + "_attach");
        go.transform.SetParent(joint, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.SetActive(true);
        return go;
    }
}

// Sets the character's animator parameters.
public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;

    private Animator Anim => m_animator != null ? m_animator : (m_animator = GetComponentInChildren<Animator>(true));

    public static int GetHash(string name) => Animator.StringToHash(name);

    public void SetTrigger(string name)
    {
        if (Anim != null) Anim.SetTrigger(name);
    }

    public void SetBool(string name, bool value)
    {
        if (Anim != null) Anim.SetBool(name, value);
    }

    public void SetBool(int hash, bool value)
    {
        if (Anim != null) Anim.SetBool(hash, value);
    }

    public void SetFloat(string name, float value)
    {
        if (Anim != null) Anim.SetFloat(name, value);
    }

    public void SetFloat(int hash, float value)
    {
        if (Anim != null) Anim.SetFloat(hash, value);
    }
}

// Idle variations: each value picks a new random number every m_interval seconds and hands it to the animator.
public class RandomAnimation : MonoBehaviour
{
    [Serializable]
    public class RandomValue
    {
        public string m_name = "";
        public int m_values = 2;
        public float m_interval = 5f;
        public bool m_floatValue;
        [NonSerialized] public float m_timer;
        [NonSerialized] public int m_value;
    }

    public List<RandomValue> m_values = new List<RandomValue>();

    private Animator m_anim;

    private void Awake() => m_anim = GetComponentInChildren<Animator>(true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        foreach (RandomValue v in m_values)
        {
            v.m_timer += dt;
            if (v.m_timer > v.m_interval)
            {
                v.m_timer = 0f;
                v.m_value = UnityEngine.Random.Range(0, Mathf.Max(1, v.m_values));
            }
            if (m_anim == null) continue;
            if (v.m_floatValue) m_anim.SetFloat(v.m_name, v.m_value);
            else m_anim.SetInteger(v.m_name, v.m_value);
        }
    }
}

// A weapon's swing trail (only its presence matters here).
public class MeleeWeaponTrail : MonoBehaviour
{
}

// A bar on the HUD: m_bar's width is m_width times value / max value.
public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;

    private float m_width;
    private float m_value = 1f;
    private float m_maxValue = 1f;

    private void Awake()
    {
        if (m_bar == null) m_bar = transform as RectTransform;
        if (m_bar != null) m_width = m_bar.sizeDelta.x;
    }

    public void SetWidth(float width)
    {
        m_width = width;
        Redraw();
    }

    public void SetValue(float value)
    {
        m_value = value;
        Redraw();
    }

    public void SetMaxValue(float value)
    {
        m_maxValue = value;
        Redraw();
    }

    public void SetColor(Color color)
    {
        Image image = m_bar != null ? m_bar.GetComponent<Image>() : null;
        if (image != null) image.color = color;
    }

    private void Redraw()
    {
        if (m_bar == null) return;
        float f = m_maxValue > 0f ? Mathf.Clamp01(m_value / m_maxValue) : 0f;
        m_bar.sizeDelta = new Vector2(m_width * f, m_bar.sizeDelta.y);
    }
}

// A sound: its volume is picked between m_minVol and m_maxVol when it wakes.
public class ZSFX : MonoBehaviour
{
    public float m_minVol = 1f;
    public float m_maxVol = 1f;

    private void Awake()
    {
        AudioSource source = GetComponent<AudioSource>();
        if (source != null) source.volume = UnityEngine.Random.Range(m_minVol, m_maxVol);
    }
}

// Removes its object m_timeout seconds after it wakes.
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake = true;

    private float m_at = -1f;

    private void Awake()
    {
        if (m_triggerOnAwake) Trigger();
    }

    public void Trigger() => m_at = Time.time + m_timeout;

    private void Update()
    {
        if (m_at < 0f || Time.time < m_at) return;
        m_at = -1f;
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.Destroy();
        else Destroy(gameObject);
    }
}

// A ship (only its presence matters here).
public class Ship : MonoBehaviour
{
}

// A seat: where a sitter is put and how it sits.
public class Chair : MonoBehaviour
{
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
}

// A dead player's grave (only its presence matters here).
public class TombStone : MonoBehaviour
{
}

public static class Utils
{
    // An object's prefab name: its name without "(Clone)" or a " (n)" suffix.
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (clone >= 0) name = name.Substring(0, clone);
        int space = name.IndexOf(" (", StringComparison.Ordinal);
        if (space >= 0) name = name.Substring(0, space);
        return name;
    }
}
