// Stand-in for the game's Player, PlayerController and IDoodadController. PlayerController turns the engine input
// (through ZInput's buttons: WASD, LMB attack, RMB block and secondary attack, Space jump, Left Ctrl crouch, Left
// Shift run) into SetMouseLook and SetControls each frame. Player.Update (local player only) finds the hovered
// object with a ray along the look direction, and handles Use (E: interact, hold E repeats; with Left Shift =
// alt; E while riding or sitting gets off), Hide (R) and the hotbar keys 1-8 (the n-th item of the
// inventory). Messages go to MessageHud (printed "[message] text"). With a build tool (the Hammer) in hand, Mouse1
// opens its build menu (GUI buttons), the chosen piece's placement ghost stands at the aimed point and Mouse0 places
// it; Mouse2 takes the hovered piece down (see UpdatePlacement). Only what the mod uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static long s_nextPlayerID = 1000;
    private static readonly int s_playerID = "playerID".GetStableHashCode();

    public static bool m_enableAutoPickup = true;

    public string m_playerName = "Player";
    public float m_maxCarryWeight = 300f;
    public float m_autoPickupRange = 2f;
    public float m_maxInteractDistance = 5f;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    // What the player looks at (set each frame by the hover ray; the host may set it too).
    public GameObject m_hovering;
    public Character m_hoveringCreature;

    private int m_autoPickupMask;
    private HashSet<string> m_shownTutorials = new HashSet<string>();
    private HashSet<string> m_uniques = new HashSet<string>();
    private GameObject m_placementGhost;
    public float m_maxPlaceDistance = 8f;
    private Piece m_buildPiece;
    private bool m_buildMenu;
    private int m_placeMask;
    private float m_maxAirAltitude;
    private IDoodadController m_doodadController;
    private bool m_attached;
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;
    private string m_attachAnimation = "";
    private bool m_crouching;
    private float m_teleportUntil = -1f;
    private bool m_teleporting;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;
    private float m_lastHoldInteract;
    private Vector3 m_spawnPoint;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_autoPickupMask = LayerMask.GetMask("item");
        m_placeMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        m_spawnPoint = transform.position;
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(s_playerID, 0L) == 0L)
            m_nview.GetZDO().Set(s_playerID, s_nextPlayerID++);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public override bool IsPlayer() => true;

    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(s_playerID, 0L) : 0L;

    public string GetPlayerName() => m_playerName;

    public override string GetHoverName() => m_playerName;

    // A player has no level.
    public override float GetMaxHealthBase() => m_health;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this != m_localPlayer) return;
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
        else System.Console.WriteLine("[message] " + msg);
    }

    // ---- frame ----

    private void Update()
    {
        if (this != m_localPlayer || IsDead()) return;
        float dt = Time.deltaTime;
        UpdateTeleport();
        if (m_doodadController != null && !m_doodadController.IsValid()) StopDoodadControl();
        UpdateHover();
        UpdatePlacement(TakeInput());
        if (TakeInput())
        {
            bool alt = ZInput.GetButton("AltPlace");
            if (ZInput.GetButtonDown("Use"))
            {
                if (m_doodadController != null) StopDoodadControl();
                else if (m_attached) AttachStop();
                else if (m_hovering != null) Interact(m_hovering, false, alt);
            }
            else if (ZInput.GetButton("Use") && m_hovering != null && m_doodadController == null && !m_attached)
                Interact(m_hovering, true, alt);
            if (ZInput.GetButtonDown("Hide")) HideHandItems();
            for (int i = 1; i <= 8; i++) if (ZInput.GetButtonDown("Hotbar" + i)) UseHotbarItem(i);
        }
        AutoPickup(dt);
    }

    private void LateUpdate()
    {
        if (!m_attached) return;
        if (m_attachPoint == null)
        {
            AttachStop();
            return;
        }
        transform.position = m_attachPoint.position;
        transform.rotation = m_attachPoint.rotation;
        if (m_body != null) m_body.linearVelocity = Vector3.zero;
    }

    // While attached the seat carries the player (LateUpdate): no moving of its own.
    public override void CustomFixedUpdate(float dt)
    {
        if (m_attached)
        {
            SetMoveDir(Vector3.zero);
            m_seman.Update(dt);
            return;
        }
        if (m_doodadController != null) SetMoveDir(Vector3.zero);
        base.CustomFixedUpdate(dt);
        if (!IsOnGround() && !IsSwimming()) m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, transform.position.y);
        else m_maxAirAltitude = transform.position.y;
    }

    // The hotbar slot n is the n-th item of the inventory.
    private void UseHotbarItem(int index)
    {
        List<ItemDrop.ItemData> items = m_inventory.GetAllItems();
        if (index >= 1 && index <= items.Count) UseItem(m_inventory, items[index - 1], false);
    }

    // ---- input ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() =>
        !global::Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible()
        && !Minimap.IsOpen() && !(Chat.instance != null && Chat.instance.HasFocus());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(ref Vector2 mouseLook)
    {
        Vector3 look = m_lookDir;
        float yaw = Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg + mouseLook.x;
        float pitch = Mathf.Clamp(-(float)Math.Asin(Mathf.Clamp(look.y, -1f, 1f)) * Mathf.Rad2Deg - mouseLook.y, -89f, 89f);
        SetLookDir(Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward);
    }

    // While a doodad (a ridden animal) is controlled, the controls go to it; otherwise the player moves
    // relative to where it looks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (m_doodadController != null)
        {
            if (m_doodadController.IsValid()) m_doodadController.ApplyControlls(movedir, m_lookDir, run, autoRun, blockHold);
            SetMoveDir(Vector3.zero);
            return;
        }
        if (m_attached)
        {
            SetMoveDir(Vector3.zero);
            return;
        }
        Vector3 flat = m_lookDir;
        flat.y = 0f;
        Quaternion yaw = flat.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(flat.normalized) : transform.rotation;
        Vector3 move = yaw * movedir;
        if (move.sqrMagnitude > 1f) move.Normalize();
        SetMoveDir(move);
        SetRun(run);
        m_crouching = crouch;
        if (m_zanim != null)
        {
            m_zanim.SetBool("crouching", crouch);
            m_zanim.SetBool("blocking", blockHold);
        }
        if (jump) Jump();
        if (InPlaceMode()) return; // the mouse buttons build (UpdatePlacement)
        if (attack) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
    }

    public bool IsCrouching() => m_crouching;

    // ---- hover and interact ----

    private void UpdateHover()
    {
        FindHoverObject(out GameObject hover, out Character creature);
        m_hovering = hover;
        m_hoveringCreature = creature;
    }

    // The first collider (not the player's own) along the look direction from the head, within reach, if it
    // belongs to something that can be hovered, used, is a character, a building piece or a tree.
    private void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        Vector3 from = GetHeadPoint();
        RaycastHit[] hits = Physics.RaycastAll(from, m_lookDir, m_maxInteractDistance, Physics.AllLayers, QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider.GetComponentInParent<Player>() == this) continue;
            GameObject go = hit.collider.gameObject;
            if (go.GetComponentInParent<Hoverable>() == null && go.GetComponentInParent<Interactable>() == null
                && go.GetComponentInParent<Piece>() == null && go.GetComponentInParent<TreeBase>() == null) return;
            hover = go;
            hoverCreature = go.GetComponentInParent<Character>();
            return;
        }
    }

    public override GameObject GetHoverObject() => m_hovering;

    // Hold repeats at most every 0.2 s.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || InAttack()) return;
        if (hold)
        {
            if (Time.time - m_lastHoldInteract < 0.2f) return;
            m_lastHoldInteract = Time.time;
        }
        Interactable target = go.GetComponentInParent<Interactable>();
        if (target != null && target.Interact(this, hold, alt) && m_zanim != null) m_zanim.SetTrigger("interact");
    }

    // ---- picking up ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AutoPickup(float dt)
    {
        if (!m_enableAutoPickup || IsTeleporting() || IsDead()) return;
        var seen = new HashSet<ItemDrop>();
        foreach (Collider col in Physics.OverlapSphere(transform.position + Vector3.up, m_autoPickupRange, m_autoPickupMask))
        {
            ItemDrop item = col.GetComponentInParent<ItemDrop>();
            if (item == null || !seen.Add(item) || !item.m_autoPickup || !item.CanPickup(true)) continue;
            if (!m_inventory.CanAddItem(item.m_itemData)) continue;
            Pickup(item.gameObject, true, true);
        }
    }

    public float GetMaxCarryWeight() => m_maxCarryWeight;

    public bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();

    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);

    // ---- riding and sitting ----

    public void StartDoodadControl(IDoodadController shipControl) => m_doodadController = shipControl;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopDoodadControl()
    {
        if (m_doodadController == null) return;
        IDoodadController controller = m_doodadController;
        m_doodadController = null;
        if (controller.IsValid()) controller.OnUseStop(this);
    }

    public IDoodadController GetDoodadController() => m_doodadController;

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        if (m_attached || attachPoint == null) return;
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_attachAnimation = attachAnimation ?? "";
        if (m_zanim != null && m_attachAnimation.Length > 0) m_zanim.SetBool(m_attachAnimation, true);
        if (hideWeapons && (m_rightItem != null || m_leftItem != null)) HideHandItems();
        if (m_body != null)
        {
            m_body.linearVelocity = Vector3.zero;
            m_body.isKinematic = true;
        }
        transform.position = attachPoint.position;
        transform.rotation = attachPoint.rotation;
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        m_attached = false;
        if (m_attachPoint != null) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attachPoint = null;
        if (m_zanim != null && m_attachAnimation.Length > 0) m_zanim.SetBool(m_attachAnimation, false);
        if (m_body != null) m_body.isKinematic = false;
    }

    public bool IsAttached() => m_attached;

    public bool InPlaceMode() => m_rightItem != null && m_rightItem.m_shared.m_buildPieces != null;

    public bool InCutscene() => false;

    // ---- building ----

    // Out of place mode the ghost goes. In it, Mouse1 opens and closes the build menu (OnGUI); the ghost stands where
    // the look ray from the head meets something within m_maxPlaceDistance, else on the ground under the ray's end;
    // Mouse0 (menu closed) places the piece there.
    private void UpdatePlacement(bool takeInput)
    {
        if (!InPlaceMode())
        {
            m_buildMenu = false;
            m_buildPiece = null;
            if (m_placementGhost != null) SetupPlacementGhost();
            return;
        }
        if (takeInput && ZInput.GetButtonDown("SecondaryAttack")) m_buildMenu = !m_buildMenu;
        if (takeInput && ZInput.GetButtonDown("Remove")) RemovePiece();
        if (m_placementGhost == null) return;
        bool aimed = PlacePoint(out Vector3 point);
        m_placementGhost.SetActive(aimed);
        if (!aimed) return;
        m_placementGhost.transform.position = point;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
        if (takeInput && !m_buildMenu && ZInput.GetButtonDown("Attack")) PlacePiece(m_buildPiece, point, m_placementGhost.transform.rotation);
    }

    private bool PlacePoint(out Vector3 point)
    {
        Vector3 from = GetHeadPoint();
        RaycastHit[] hits = Physics.RaycastAll(from, m_lookDir, m_maxPlaceDistance, m_placeMask, QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider.GetComponentInParent<Player>() == this) continue;
            point = hit.point;
            return true;
        }
        bool ground = Physics.Raycast(from + m_lookDir * m_maxPlaceDistance, Vector3.down, out RaycastHit under,
            2f * m_maxPlaceDistance, m_placeMask, QueryTriggerInteraction.Ignore);
        point = ground ? under.point : Vector3.zero;
        return ground;
    }

    // The hovered piece drops its resources and is gone, as when its wear takes it down.
    private void RemovePiece()
    {
        Piece piece = m_hovering != null ? m_hovering.GetComponentInParent<Piece>() : null;
        if (piece == null) return;
        piece.DropResources();
        ZNetScene.instance.Destroy(piece.gameObject);
    }

    // A copy of the chosen piece that wakes without a ZDO and with its colliders off.
    private void SetupPlacementGhost()
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_placementGhost = null;
        if (m_buildPiece == null) return;
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = Instantiate(m_buildPiece.gameObject, transform.position, Quaternion.identity);
        ZNetView.m_forceDisableInit = false;
        m_placementGhost.name = m_buildPiece.gameObject.name;
        foreach (Collider c in m_placementGhost.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        m_placementGhost.SetActive(false);
    }

    // Needs a station of the piece's station name within 20 m, and its resources (taken from the inventory).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        CraftingStation station = piece.m_craftingStation;
        if (station != null && !Array.Exists(FindObjectsOfType<CraftingStation>(), s => s.m_name == station.m_name
            && s.GetComponent<ZNetView>() != null && s.GetComponent<ZNetView>().IsValid() && Vector3.Distance(s.transform.position, pos) <= 20f))
        {
            Message(MessageHud.MessageType.Center, "Requires " + station.m_name + " nearby");
            return false;
        }
        var missing = new List<string>();
        foreach (Piece.Requirement req in piece.m_resources)
        {
            int have = req.m_resItem != null ? m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) : 0;
            if (req.m_resItem != null && have < req.m_amount) missing.Add(req.m_resItem.m_itemData.m_shared.m_name + " " + have + "/" + req.m_amount);
        }
        if (missing.Count > 0)
        {
            Message(MessageHud.MessageType.Center, "Missing: " + string.Join(", ", missing));
            return false;
        }
        foreach (Piece.Requirement req in piece.m_resources)
            if (req.m_resItem != null) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
        Instantiate(piece.gameObject, pos, rot).GetComponent<Piece>().SetCreator(GetPlayerID());
        return true;
    }

    // The build menu: a button for each piece of the tool's table; the chosen piece with its cost while placing.
    private void OnGUI()
    {
        if (this != m_localPlayer || !InPlaceMode() || Hud.IsUserHidden()) return;
        if (m_buildPiece != null)
        {
            var cost = new List<string>();
            foreach (Piece.Requirement req in m_buildPiece.m_resources)
                if (req.m_resItem != null) cost.Add(req.m_resItem.m_itemData.m_shared.m_name + " " + req.m_amount);
            string station = m_buildPiece.m_craftingStation != null ? " (" + m_buildPiece.m_craftingStation.m_name + ")" : "";
            GUI.Label(new Rect(10f, Screen.height - 60f, 600f, 30f),
                Localization.instance.Localize(m_buildPiece.m_name + ": " + string.Join(", ", cost) + station), GUI.skin.label);
        }
        if (!m_buildMenu) return;
        GUILayout.BeginArea(new Rect(Screen.width * 0.5f - 150f, Screen.height * 0.2f, 300f, 600f));
        GUILayout.Label("Build", GUI.skin.label);
        foreach (GameObject go in m_rightItem.m_shared.m_buildPieces.m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece == null || !GUILayout.Button(Localization.instance.Localize(piece.m_name), GUI.skin.button)) continue;
            m_buildPiece = piece;
            m_buildMenu = false;
            SetupPlacementGhost();
            break;
        }
        GUILayout.EndArea();
    }

    // ---- teleport ----

    // TeleportTo only starts the trip: the player arrives on its next update and counts as teleporting for a
    // second from the start.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleporting = true;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        m_teleportUntil = Time.time + 1f;
        return true;
    }

    private void UpdateTeleport()
    {
        if (!m_teleporting) return;
        m_teleporting = false;
        if (m_doodadController != null) StopDoodadControl();
        if (m_attached) AttachStop();
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        SetLookDir(m_teleportTargetRot * Vector3.forward);
        if (m_body != null) m_body.linearVelocity = Vector3.zero;
        m_maxAirAltitude = m_teleportTargetPos.y;
    }

    public bool IsTeleporting() => Time.time < m_teleportUntil;

    // ---- tutorials ----

    public bool HaveSeenTutorial(string name) => m_shownTutorials.Contains(name);

    // The raven's text is shown as a message.
    public void ShowTutorial(string name, bool force = false)
    {
        if (HaveSeenTutorial(name) && !force) return;
        m_shownTutorials.Add(name);
        Tutorial.TutorialText text = Tutorial.instance != null ? Tutorial.instance.m_texts.Find(t => t.m_name == name) : null;
        if (text != null) Message(MessageHud.MessageType.Center, "Hugin: " + text.m_topic + ": " + text.m_text);
    }

    // ---- death ----

    // The player drops nothing and stands up again at its spawn point, healed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_deathEffects?.Create(transform.position, transform.rotation, transform);
        if (m_doodadController != null) StopDoodadControl();
        if (m_attached) AttachStop();
        Message(MessageHud.MessageType.Center, "You died");
        m_dead = false;
        SetHealth(GetMaxHealth());
        TeleportTo(m_spawnPoint, Quaternion.identity, true);
    }
}

public class PlayerController : MonoBehaviour
{
    public float m_mouseSens = 1f;

    private Player m_character;

    private void Awake() => m_character = GetComponent<Player>();

    private void Update()
    {
        if (m_character == null || m_character != Player.m_localPlayer) return;
        if (!TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        Vector2 look = ZInput.GetMouseDelta() * m_mouseSens;
        m_character.SetMouseLook(ref look);
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move.z += 1f;
        if (ZInput.GetButton("Backward")) move.z -= 1f;
        if (ZInput.GetButton("Left")) move.x -= 1f;
        if (ZInput.GetButton("Right")) move.x += 1f;
        m_character.SetControls(move,
            ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"),
            ZInput.GetButtonDown("SecondaryAttack"), ZInput.GetButton("SecondaryAttack"),
            ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"),
            ZInput.GetButtonDown("Jump"), ZInput.GetButton("Crouch"), ZInput.GetButton("Run"),
            false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() =>
        !global::Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible()
        && !(Chat.instance != null && Chat.instance.HasFocus());
}
