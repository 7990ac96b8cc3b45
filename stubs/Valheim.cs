// Stand-in for the parts of Valheim that the plug-in calls: not the game's code. ZDOs hold the
// networked values (there are no peers), portals are built from their ZDOs, and the vanilla
// portal rules are plain versions written from what the plug-in expects of them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public readonly long UserID;
    public readonly uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone()
    {
        return UserID == 0L && ID == 0u;
    }

    public bool Equals(ZDOID other)
    {
        return UserID == other.UserID && ID == other.ID;
    }

    public override bool Equals(object obj)
    {
        return obj is ZDOID && Equals((ZDOID)obj);
    }

    // Stable across runs, unlike a hash of a reference.
    public override int GetHashCode()
    {
        return unchecked((int)UserID * 486187739 ^ (int)(UserID >> 32) ^ (int)ID * 16777619);
    }

    public static bool operator ==(ZDOID left, ZDOID right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(ZDOID left, ZDOID right)
    {
        return !left.Equals(right);
    }

    public override string ToString()
    {
        return UserID + ":" + ID;
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other)
    {
        return x == other.x && y == other.y;
    }

    public override bool Equals(object obj)
    {
        return obj is Vector2i && Equals((Vector2i)obj);
    }

    public override int GetHashCode()
    {
        return x * 73856093 ^ y * 19349663;
    }
}

public sealed class ZDO
{
    private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
    private readonly int _prefab;
    private Quaternion _rotation = Quaternion.identity;
    private long _owner;

    public ZDOID m_uid;
    public Vector3 m_position;

    public ZDO(ZDOID uid, Vector3 position, int prefab)
    {
        m_uid = uid;
        m_position = position;
        _prefab = prefab;
    }

    public int GetPrefab() { return _prefab; }
    public Quaternion GetRotation() { return _rotation; }
    public void SetRotation(Quaternion rotation) { _rotation = rotation; }
    /// <summary>
    /// This stub always returns true, so a ZDO here never goes stale. In the game, a ZDO stops
    /// being valid once its object is destroyed.
    /// </summary>
    public bool IsValid() { return true; }
    public void SetOwner(long uid) { _owner = uid; }

    public string GetString(string name, string defaultValue = "") { return Get(name, defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return Get(name, defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return Get(name, defaultValue); }
    public ZDOID GetZDOID(string name) { return Get(name, ZDOID.None); }

    public void Set(string name, string value) { _values[name] = value; }
    public void Set(string name, int value) { _values[name] = value; }
    public void Set(string name, bool value) { _values[name] = value; }
    public void Set(string name, ZDOID value) { _values[name] = value; }

    private T Get<T>(string name, T defaultValue)
    {
        object value;
        return _values.TryGetValue(name, out value) && value is T ? (T)value : defaultValue;
    }
}

/// <summary>
/// Keeps every ZDO by id and by sector of 64 units; sectors beyond the middle 32 by 32 go to the
/// outside map. ForceSendZDO only counts, since there are no peers to send to.
/// </summary>
public sealed class ZDOMan
{
    private const int SectorSize = 64;
    private const int SectorsWide = 32;

    public static ZDOMan instance;

    public List<ZDO>[] m_objectsBySector = new List<ZDO>[SectorsWide * SectorsWide];
    public Dictionary<Vector2i, List<ZDO>> m_objectsByOutsideSector = new Dictionary<Vector2i, List<ZDO>>();
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly long m_sessionID;
    private uint m_nextUid = 1u;
    public int m_forcedSends;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public long GetMyID()
    {
        return m_sessionID;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position, prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        int x = (int)Math.Floor(position.x / SectorSize) + SectorsWide / 2;
        int y = (int)Math.Floor(position.z / SectorSize) + SectorsWide / 2;
        List<ZDO> sector;
        if (x >= 0 && y >= 0 && x < SectorsWide && y < SectorsWide)
        {
            sector = m_objectsBySector[y * SectorsWide + x] ?? (m_objectsBySector[y * SectorsWide + x] = new List<ZDO>());
        }
        else if (!m_objectsByOutsideSector.TryGetValue(new Vector2i(x, y), out sector))
        {
            sector = m_objectsByOutsideSector[new Vector2i(x, y)] = new List<ZDO>();
        }

        sector.Add(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        ZDO zdo;
        return m_objectsByID.TryGetValue(id, out zdo) ? zdo : null;
    }

    public void ForceSendZDO(ZDOID id)
    {
        m_forcedSends++;
    }

    internal IEnumerable<ZDO> AllZDOs()
    {
        return m_objectsByID.Values;
    }
}

public static class StringExtensionMethods
{
    /// <summary>
    /// The same number for the same text on every run and machine, unlike string.GetHashCode.
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // This stub keeps one running hash over every character. The game's version keeps two
            // hashes over alternate characters and then combines them, so the same text gives
            // different numbers here.
            int hash = 5381;
            foreach (char c in text)
            {
                hash = hash * 33 ^ c;
            }

            return hash;
        }
    }
}

public sealed class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;

    public ZDO GetZDO()
    {
        return m_zdo;
    }
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>Whether the local player is an admin of this server; the host sets it.</summary>
    public bool m_localPlayerIsAdmin;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// This stub returns only the admin flag, so the host counts as an admin only if that flag is
    /// set. In the game, the server always passes this check.
    /// </summary>
    public bool LocalPlayerIsAdminOrHost()
    {
        return m_localPlayerIsAdmin;
    }
}

/// <summary>
/// Builds a portal's GameObject from its ZDO, as the game does when the portal's area loads.
/// </summary>
public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    private readonly Dictionary<int, string> m_portalPrefabs = new Dictionary<int, string>();
    private readonly Dictionary<string, Material> m_sharedMaterials = new Dictionary<string, Material>();

    private void Awake()
    {
        instance = this;
    }

    public ZDO CreatePortalZDO(string prefab, Vector3 position, string tag)
    {
        int hash = prefab.GetStableHashCode();
        m_portalPrefabs[hash] = prefab;
        ZDO zdo = ZDOMan.instance.CreateNewZDO(position, hash);
        if (!string.IsNullOrEmpty(tag))
        {
            zdo.Set("tag", tag);
        }

        return zdo;
    }

    public bool IsPortal(ZDO zdo)
    {
        return m_portalPrefabs.ContainsKey(zdo.GetPrefab());
    }

    public TeleportWorld CreateObject(ZDO zdo)
    {
        string prefab = m_portalPrefabs[zdo.GetPrefab()];
        GameObject portal = new GameObject(prefab + "(Clone)");
        portal.transform.position = zdo.m_position;
        portal.transform.rotation = zdo.GetRotation();
        portal.AddComponent<ZNetView>().m_zdo = zdo;
        portal.AddComponent<Collider>();

        GameObject glow = new GameObject("_target_found_red");
        glow.transform.SetParent(portal.transform);
        glow.transform.position = zdo.m_position;
        glow.SetActive(false);
        glow.AddComponent<Light>().color = new Color(1f, 0.45f, 0.2f, 1f);
        ParticleSystem.MainModule main = glow.AddComponent<ParticleSystem>().main;
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.5f, 0.2f, 1f), new Color(1f, 0.3f, 0.1f, 1f));
        glow.AddComponent<ParticleSystemRenderer>().sharedMaterial = GetSharedMaterial(prefab);

        return portal.AddComponent<TeleportWorld>();
    }

    // One material per prefab, shared by all its portals, as a prefab's asset is.
    private Material GetSharedMaterial(string prefab)
    {
        Material material;
        if (!m_sharedMaterials.TryGetValue(prefab, out material))
        {
            material = new Material(prefab + "_glow");
            material.SetColor(Shader.PropertyToID("_Color"), new Color(1f, 1f, 1f, 1f));
            material.SetColor(Shader.PropertyToID("_TintColor"), new Color(1f, 0.5f, 0.25f, 0.5f));
            material.SetColor(Shader.PropertyToID("_EmissionColor"), new Color(1.5f, 0.6f, 0.2f, 1f));
            m_sharedMaterials[prefab] = material;
        }

        return material;
    }
}

public sealed class TeleportWorld : MonoBehaviour
{
    public float m_exitDistance = 2f;
    public GameObject m_target_found;
    private bool m_targetFound;
    private ZNetView m_nview;
    private float m_nextUpdate;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Transform glow = transform.Find("_target_found_red");
        m_target_found = glow != null ? glow.gameObject : null;
    }

    private void Update()
    {
        if (Time.time >= m_nextUpdate)
        {
            m_nextUpdate = Time.time + 0.5f;
            UpdatePortal();
        }
    }

    /// <summary>The target-found flag as the last UpdatePortal left it.</summary>
    public bool TargetFound()
    {
        return m_targetFound;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveTarget()
    {
        ZDO zdo = m_nview.GetZDO();
        return zdo != null && !zdo.GetZDOID("target").IsNone();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePortal()
    {
        m_targetFound = HaveTarget();
        if (m_target_found != null)
        {
            m_target_found.SetActive(m_targetFound);
        }
    }

    /// <summary>
    /// Vanilla travel: to the stored target, a little in front of it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        ZDO target = HaveTarget() ? ZDOMan.instance.GetZDO(m_nview.GetZDO().GetZDOID("target")) : null;
        if (target == null)
        {
            player.Message(MessageHud.MessageType.Center, "This portal is not connected.");
            return;
        }

        if (!player.IsTeleportable())
        {
            player.Message(MessageHud.MessageType.Center, "You can't travel through a portal with what you carry.");
            return;
        }

        Quaternion rotation = target.GetRotation();
        player.TeleportTo(target.m_position + rotation * Vector3.forward * m_exitDistance, rotation, true);
    }
}

public sealed class Game : MonoBehaviour
{
    public static Game instance;

    private void Awake()
    {
        instance = this;
    }

    private void Start()
    {
        StartCoroutine(ConnectPortalsCoroutine());
    }

    // While playing, the game keeps the cursor locked and hidden every frame.
    private void Update()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    private IEnumerator ConnectPortalsCoroutine()
    {
        while (true)
        {
            ConnectPortals();
            yield return new WaitForSeconds(5f);
        }
    }

    /// <summary>
    /// Vanilla pairing: first a portal whose target is gone, or carries another tag, is unlinked;
    /// then two portals that share a tag and have no target are linked to each other.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConnectPortals()
    {
        List<ZDO> portals = new List<ZDO>();
        foreach (ZDO zdo in ZDOMan.instance.AllZDOs())
        {
            if (ZNetScene.instance.IsPortal(zdo))
            {
                portals.Add(zdo);
            }
        }

        foreach (ZDO portal in portals)
        {
            ZDOID targetId = portal.GetZDOID("target");
            if (!targetId.IsNone())
            {
                ZDO target = ZDOMan.instance.GetZDO(targetId);
                if (target == null || target.GetString("tag") != portal.GetString("tag"))
                {
                    portal.Set("target", ZDOID.None);
                    ZDOMan.instance.ForceSendZDO(portal.m_uid);
                }
            }
        }

        foreach (ZDO portal in portals)
        {
            string tag = portal.GetString("tag");
            if (tag.Length == 0 || !portal.GetZDOID("target").IsNone())
            {
                continue;
            }

            ZDO partner = portals.Find(other => other != portal && other.GetString("tag") == tag && other.GetZDOID("target").IsNone());
            if (partner != null)
            {
                portal.Set("target", partner.m_uid);
                partner.Set("target", portal.m_uid);
                ZDOMan.instance.ForceSendZDO(portal.m_uid);
                ZDOMan.instance.ForceSendZDO(partner.m_uid);
            }
        }
    }
}

public sealed class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public long m_playerID;
    public string m_playerName = string.Empty;

    /// <summary>What the player looks at; the host sets it.</summary>
    public GameObject m_hovering;

    /// <summary>Whether the player carries what can't travel through a portal; the host sets it.</summary>
    public bool m_carriesNonTeleportable;

    public GameObject GetHoverObject()
    {
        return m_hovering;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    public bool IsTeleportable()
    {
        return !m_carriesNonTeleportable;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }

    /// <summary>
    /// This stub moves the player at once and always returns true. In the game, the call starts a
    /// timed teleport and the player arrives later.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }
}

/// <summary>
/// Moves its player one unit a frame along each movement key held (W, A, S, D), while TakeInput
/// lets it.
/// </summary>
public sealed class PlayerController : MonoBehaviour
{
    private void Update()
    {
        if (!TakeInput())
        {
            return;
        }

        Vector3 forward = transform.forward;
        Vector3 right = new Vector3(forward.z, 0f, -forward.x);
        Vector3 move = Vector3.zero;
        move = Input.GetKey(KeyCode.W) ? move + forward : move;
        move = Input.GetKey(KeyCode.S) ? move - forward : move;
        move = Input.GetKey(KeyCode.D) ? move + right : move;
        move = Input.GetKey(KeyCode.A) ? move - right : move;
        transform.position = transform.position + move;
    }

    /// <summary>
    /// This stub always takes input. The game refuses input while menus, chat or the inventory are
    /// open.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput()
    {
        return true;
    }
}

public sealed class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
}

public sealed class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// This stub prints the message to the console and ignores the amount, icon and insertFront
    /// arguments. The game shows the message on the HUD.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false)
    {
        Console.WriteLine("[" + type + " message] " + text);
    }
}

/// <summary>
/// Holds the map's pins and keeps one Image per pin under the map, showing the pin's icon.
/// </summary>
public sealed class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Icon4,
        None
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Sprite m_icon;
        public bool m_doubleSize;
        public Image m_iconElement;
    }

    public List<PinData> m_pins = new List<PinData>();
    private readonly Dictionary<PinType, Sprite> m_typeIcons = new Dictionary<PinType, Sprite>();

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        UpdatePins();
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        PinData pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_icon = GetTypeIcon(type) };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin.m_iconElement != null)
        {
            Destroy(pin.m_iconElement.gameObject);
        }

        m_pins.Remove(pin);
    }

    public void UpdatePins()
    {
        foreach (PinData pin in m_pins)
        {
            if (pin.m_iconElement == null)
            {
                GameObject element = new GameObject("pin", typeof(RectTransform));
                element.transform.SetParent(transform);
                pin.m_iconElement = element.AddComponent<Image>();
            }

            pin.m_iconElement.sprite = pin.m_icon;
        }
    }

    private Sprite GetTypeIcon(PinType type)
    {
        Sprite icon;
        if (!m_typeIcons.TryGetValue(type, out icon))
        {
            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            icon = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            icon.name = "mapicon_" + type;
            m_typeIcons[type] = icon;
        }

        return icon;
    }
}
