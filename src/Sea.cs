using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Evremex;

/// <summary>
/// Everything sea related: the which-mounts-count list, harpoon support, a food bar beside the stamina bar, getting on and off boats.
/// </summary>
[HarmonyPatch]
internal static class Sea
{
    // ----- Food -----

    internal static readonly int FoodKey = "Evremex_seaFood".GetStableHashCode();
    internal const float MaxFood = 4f;

    internal static bool IsSeaMount(Character c)
    {
        if (c == null) return false;

        string name = Utils.GetPrefabName(c.gameObject);
        foreach (string entry in (Plugin.SeaMounts.Value ?? "").Split(','))
        {
            if (string.Equals(entry.Trim(), name, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    // ----- Harpooned mounts -----

    private static readonly Dictionary<Character, float> LastHarpooned = new();

    // The status effect ends a bit after the creature is let go, and the force can follow a step behind, so treat a recent harpoon as current.
    internal static bool Harpooned(Character c)
    {
        if (c == null) return false;

        SEMan men = c.GetSEMan();
        bool now = false;
        if (men != null)
        {
            foreach (StatusEffect se in men.GetStatusEffects())
            {
                if (se is SE_Harpooned)
                {
                    now = true;
                    break;
                }
            }
        }

        if (now)
        {
            // Keys are destroyed creatures too, so start the table over when it gets long.
            if (LastHarpooned.Count > 100) LastHarpooned.Clear();
            // Recording the time on every positive check keeps the grace window running from the
            // last moment the effect was seen.
            LastHarpooned[c] = Time.time;
            return true;
        }

        // Without a status effect, a harpoon seen within the last 1.5 seconds still counts.
        return LastHarpooned.TryGetValue(c, out float t) && Time.time - t < 1.5f;
    }

    // The harpoon lets go of a creature whose rope is now the lasso's, and it no longer counts as harpooned.
    internal static void Unharpoon(Character c)
    {
        if (c == null) return;
        LastHarpooned.Remove(c);
        SEMan men = c.GetSEMan();
        if (men == null) return;
        foreach (StatusEffect se in men.GetStatusEffects().ToArray())
        {
            if (se is SE_Harpooned) men.RemoveStatusEffect(se.name.GetStableHashCode(), true);
        }
    }

    // The creature bobs under its own Y unless the swim depth says otherwise.
    private static readonly FieldInfo SwimDepth = AccessTools.Field(typeof(Character), "m_swimDepth");

    private static readonly Dictionary<Character, float> OldDepth = new();
    private static readonly Dictionary<Character, RigidbodyInterpolation> OldInterp = new();

    internal static void OnRide(Character c)
    {
        if (SwimDepth == null || c == null) return;

        // The original value is kept only on the first ride, so riding twice without getting off
        // cannot record the raised depth as the original.
        if (!OldDepth.ContainsKey(c)) OldDepth[c] = (float)SwimDepth.GetValue(c);
        Rigidbody body = BodyField != null ? BodyField.GetValue(c) as Rigidbody : null;
        if (body != null && !OldInterp.ContainsKey(c))
        {
            // Let the physics engine steer it, and have Unity smooth what it does.
            OldInterp[c] = body.interpolation;
            body.interpolation = RigidbodyInterpolation.Interpolate;
        }
        SwimDepth.SetValue(c, Plugin.SerpentSwimDepth.Value);
    }

    internal static void OnGetOff(Character c)
    {
        if (SwimDepth != null && c != null && OldDepth.TryGetValue(c, out float depth))
        {
            SwimDepth.SetValue(c, depth);
            OldDepth.Remove(c);
        }
        // The visual goes back to its rest pose before the interpolation is restored, so the
        // creature is left where it is by itself.
        ResetBody(c);

        Rigidbody body = c != null && BodyField != null ? BodyField.GetValue(c) as Rigidbody : null;
        if (c != null && OldInterp.TryGetValue(c, out RigidbodyInterpolation ip))
        {
            if (body != null) body.interpolation = ip;
            OldInterp.Remove(c);
        }
    }

    internal static float Food(Character c)
    {
        ZNetView view = Leash.View(c);
        if (view == null || !view.IsValid()) return MaxFood;  // A creature we cannot track the food of never starves.
        return view.GetZDO().GetFloat(FoodKey, MaxFood);
    }

    // Drains the food by the time passed, and says so when it runs out.
    internal static void Burn(Character c, float dt)
    {
        ZNetView view = Leash.View(c);
        if (view == null || !view.IsValid() || !view.IsOwner()) return;

        float food = view.GetZDO().GetFloat(FoodKey, MaxFood);
        // An empty creature is left alone, so the hungry message shows once per emptying and not
        // on every frame after.
        if (food <= 0f) return;

        float before = food;
        // Each part of the bar (one fish) lasts SerpentFoodMinutes. At 30 minutes each second takes
        // 1 / 1800, about 0.00056, and the whole bar of MaxFood lasts 4 × 1800 seconds.
        food = Mathf.Max(0f, food - dt / (Plugin.SerpentFoodMinutes.Value * 60f));
        view.GetZDO().Set(FoodKey, food);

        if (before > 0f && food <= 0f && Player.m_localPlayer != null)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, c.GetHoverName() + " is hungry and slows down. Feed it fish.");
        }
    }

    /// <summary>
    /// A creature with food left swims at full speed. Once empty, it swims at the configured hungry
    /// fraction.
    /// </summary>
    internal static float SpeedFactor(Character c) => Food(c) > 0f ? 1f : Plugin.SerpentHungrySpeed.Value;

    // ----- Getting on and off -----

    // A boat within range, or null. Works without the boat having any control of its own.
    internal static Ship NearShip(Vector3 at, float range)
    {
        Ship best = null;
        float bestDist = range;
        foreach (Collider col in Physics.OverlapSphere(at, range))
        {
            Ship ship = col.GetComponentInParent<Ship>();
            if (ship == null) continue;

            float d = Vector3.Distance(at, ship.transform.position);
            if (d < bestDist)
            {
                bestDist = d;
                best = ship;
            }
        }
        return best;
    }

    // True if ground above the water shows up on any ring of points around, four units apart out to the range.
    internal static bool NearLand(Vector3 at, float range)
    {
        // When the zone system is missing, getting off is allowed.
        if (ZoneSystem.instance == null) return true;  // Without the zones there is nothing to say either way.

        float water = ZoneSystem.instance.m_waterLevel;
        for (float r = 4f; r <= range; r += 4f)
        {
            for (int i = 0; i < 12; i++)
            {
                float a = i * Mathf.PI / 6f;
                Vector3 p = at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                // Twelve points, 30 degrees apart, on each ring.
                if (ZoneSystem.instance.GetGroundHeight(p, out float h) && h > water + 0.2f) return true;
            }
        }
        return false;
    }

    // How much water there is above the ground at a point, read from the ground height.
    private static float Depth(Vector3 p) =>
        ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float h)
            ? ZoneSystem.instance.m_waterLevel - h
            : 100f;

    // True when the way ahead is a bar or a beach; says so at most once every few seconds.
    private static float _nextAgroundMsg;

    internal static bool Aground(Character c, Vector3 dir)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f) return false;
        dir.Normalize();

        Vector3 at = c.transform.position;
        float now = Depth(at);
        float deep = Plugin.SerpentMinDepth.Value;
        // Probes at 2, 3.5 and 5 units ahead.
        for (float d = 2f; d <= 5f; d += 1.5f)
        {
            float ahead = Depth(at + dir * d);
            // A point ahead counts as shallow only if it is under the minimum depth and no deeper
            // than here. A rider already in shallows can still head into deeper water, and only a
            // floor rising toward the surface stops it.
            if (ahead < deep && ahead <= now + 0.05f)
            {
                if (Time.time > _nextAgroundMsg && Player.m_localPlayer != null)
                {
                    _nextAgroundMsg = Time.time + MessageShown;
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Too shallow: " + c.GetHoverName() + " can't swim there.");
                }
                return true;
            }
        }
        return false;
    }

    internal static bool CanGetOff(Character c)
    {
        float r = Plugin.SerpentGetOffRange.Value;
        if (NearShip(c.transform.position, r) != null) return true;
        // Land counts most ways onto it: a beach, a grass bank, whatever.
        return NearLand(c.transform.position, r);
    }

    private const float ShipDeckHeight = 1.6f;

    // Puts the player down next to the boat: on the nearest bench if there is one, otherwise on the deck.
    internal static bool PlaceOnShip(Player p, Character c)
    {
        Ship ship = NearShip(c.transform.position, Plugin.SerpentGetOffRange.Value);
        if (ship == null) return false;

        Transform bench = null;
        float best = float.MaxValue;
        foreach (Chair chair in ship.GetComponentsInChildren<Chair>())
        {
            Transform t = chair.m_attachPoint != null ? chair.m_attachPoint : chair.transform;
            float d = Vector3.Distance(t.position, c.transform.position);
            if (d < best)
            {
                best = d;
                bench = t;
            }
        }

        // Above a bench the player is put 0.4 units up. Without one, the player goes
        // ShipDeckHeight above the boat's origin.
        p.transform.position = bench != null
            ? bench.position + Vector3.up * 0.4f
            : ship.transform.position + Vector3.up * ShipDeckHeight;
        Plugin.Debug("[sea] got off onto " + (bench != null ? "a bench of " : "the deck of ") + ship.name);
        return true;
    }

    // ----- Feeding the creature -----

    // Raw fish only.
    internal static bool IsFish(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        // Caught fish are matched by prefab name: "Fish" followed only by digits. "Fish" alone and
        // names like "FishCooked" are not fish.
        if (name == "FishRaw" || name == "FishAnglerRaw") return true;
        // Caught fish are FishN.
        if (name.StartsWith("Fish") && name.Length > 4)
        {
            foreach (char c in name.Substring(4)) if (!char.IsDigit(c)) return false;
            return true;
        }
        return false;
    }

    // Using a raw fish while riding one of ours, or while looking at it, feeds the creature instead of you.
    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    [HarmonyPrefix]
    private static bool UseItem(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (!Plugin.Enabled.Value || fromInventoryGui || !IsFish(item)) return true;
        // Only the local player's own use is redirected. Other humanoids go through unchanged.
        if (__instance is not Player p || p != Player.m_localPlayer) return true;

        Character creature = Mount.RiddenCharacter();
        if (creature == null)
        {
            // When not riding, the creature being looked at is fed instead.
            GameObject go = p.GetHoverObject();
            creature = go != null ? go.GetComponentInParent<Character>() : null;
        }
        if (creature == null || !creature.IsTamed() || !IsSeaMount(creature)) return true;  // Everything else still works as usual.

        ZNetView view = Leash.View(creature);
        if (view == null || !view.IsValid()) return true;

        float food = view.GetZDO().GetFloat(FoodKey, MaxFood);
        // Only room for a whole fish counts: with MaxFood 4, food of 3.0 or less takes a fish, and
        // 3.2 is turned away as not hungry.
        if (food > MaxFood - 1f + 0.001f)
        {
            p.Message(MessageHud.MessageType.Center, creature.GetHoverName() + " isn't hungry.");
            return false;
        }

        // The ZDO is written just below, so this client takes ownership of the creature first.
        if (!view.IsOwner()) view.ClaimOwnership();
        // Always fill to a whole fish, so the bar and the fish images agree.
        view.GetZDO().Set(FoodKey, Mathf.Min(MaxFood, Mathf.Ceil(food + 0.001f)));
        (inventory ?? p.GetInventory()).RemoveOneItem(item);
        p.Message(MessageHud.MessageType.Center, creature.GetHoverName() + " gulps the fish down.");
        return false;
    }

    // ----- Riding and turning -----

    // How the model is held together. Made once per creature, from its bones as they are before anything touches them.
    private sealed class Body
    {
        public Transform Head, Neck;
        public Transform Visual;
        public Vector3 VisualPos;
        public Quaternion VisualRot;
        public bool Flip;

        public Vector3 Heading, Shown;
        public float Lean;    // The banking now, in degrees.
        public float Speed;
    }

    private static readonly Dictionary<Character, Body> Bodies = new();
    private static readonly FieldInfo BodyField = AccessTools.Field(typeof(Character), "m_body");

    private static Body Of(Character c)
    {
        if (Bodies.TryGetValue(c, out Body b)) return b;

        b = new Body();

        // The head is the bone that turns, so the ride aims where it points. Creatures do not always call it a head.
        SkinnedMeshRenderer skin = c.GetComponentInChildren<SkinnedMeshRenderer>();
        if (skin != null && skin.bones != null)
        {
            foreach (Transform bone in skin.bones)
            {
                // The first bone whose name holds "head" and has a parent is taken, and its parent
                // is used as the neck. Snout reads Neck only when Head is set, so the two are
                // always found together.
                if (bone == null || !bone.name.ToLowerInvariant().Contains("head") || bone.parent == null) continue;
                b.Head = bone;
                b.Neck = bone.parent;
                break;
            }
        }

        // The model's own transform: "Visual" if there is one, otherwise the skin's parent.
        b.Visual = c.transform.Find("Visual");
        if (b.Visual == null && skin != null) b.Visual = skin.transform.parent;
        if (b.Visual != null)
        {
            b.VisualPos = b.Visual.localPosition;
            b.VisualRot = b.Visual.localRotation;
        }

        // Which way round the model is, from the bones rather than from anyone's mesh: ask the head where it points.
        Vector3 snout = Snout(b, c);
        // Flip is set when the head points away from the transform's forward. Every heading and
        // lean after this is mirrored for that model.
        b.Flip = Vector3.Dot(snout, c.transform.forward) < 0f;
        Plugin.Debug("[sea] " + c.name + ": head bone " + (b.Head != null ? b.Head.name + " (neck " + b.Neck.name + ")" : "not found") + ", visual " + (b.Visual != null ? b.Visual.name : "none") + ", model faces " + (b.Flip ? "backwards" : "forwards"));

        // The table is wiped once it grows past 20. Creatures still ridden are rebuilt on their
        // next call, but the rest position is then read from the model as it stands.
        if (Bodies.Count > 20) Bodies.Clear();  // The keys are destroyed creatures too.
        Bodies[c] = b;
        return b;
    }

    private static Vector3 Snout(Body b, Character c)
    {
        Vector3 d = b.Head != null ? b.Head.position - b.Neck.position : c.transform.forward;
        d.y = 0f;
        return d.sqrMagnitude > 0.0001f ? d.normalized : c.transform.forward;
    }

    // Where the head points, flat on the water.
    internal static Vector3 Facing(Character c) => Snout(Of(c), c);

    internal static void Steering(Character c, Vector3 heading, float speed)
    {
        Body b = Of(c);
        b.Heading = heading;
        b.Speed = speed;
    }

    // Runs after the creature's own swimming movement has had its say, which otherwise sets the rotation straight after anyone else. Only while it is ridden.
    [HarmonyPatch(typeof(Character), "UpdateSwimming")]
    [HarmonyPostfix]
    private static void Swim(Character __instance)
    {
        if (!Plugin.Enabled.Value || Mount.RiddenCharacter() != __instance) return;
        if (!Bodies.TryGetValue(__instance, out Body b) || b.Heading.sqrMagnitude < 0.01f) return;

        // The rotation handed to the physics body is mirrored for backward-facing models so the
        // snout leads.
        Quaternion want = Quaternion.LookRotation(b.Flip ? -b.Heading : b.Heading, Vector3.up);
        // A physics body is turned through the rigidbody; writing the transform alone shows for one frame and goes.
        Rigidbody body = BodyField != null ? BodyField.GetValue(__instance) as Rigidbody : null;
        if (body != null)
        {
            body.MoveRotation(want);
            // Velocity already set by the movement code would otherwise keep turning the body
            // after MoveRotation.
            body.angularVelocity = Vector3.zero;  // So the movement code cannot carry on spinning it afterwards either.
        }
        else
        {
            __instance.transform.rotation = want;
        }
    }

    // Breathing, swaying, and banking into the turn, and the rider carried with all of it.
    internal static void Ridden(Character c, Transform seat)
    {
        Body b = Of(c);
        float t = Time.time;

        // The visual first, so the head is read where the model actually is this frame.
        if (b.Visual != null)
        {
            float bp = Plugin.SerpentBob.Value;
            float breathe = Mathf.Sin(t * 1.4f) * 0.12f * bp;
            float sway = Mathf.Sin(t * 1.1f) * (1.5f + 5f * b.Speed) * bp;   // Side to side.
            float weave = Mathf.Sin(t * 1.4f + 0.6f) * (1.5f + 3f * b.Speed) * bp;

            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Vector3 want = b.Heading.sqrMagnitude > 0.01f ? b.Heading : (b.Shown.sqrMagnitude > 0.01f ? b.Shown : Snout(b, c));
            if (b.Shown.sqrMagnitude < 0.01f) b.Shown = want;

            Vector3 before = b.Shown;
            // Exponential smoothing keeps the turn rate the same at any frame rate: at 60 fps it
            // closes about 21% of the gap each frame.
            b.Shown = Vector3.Slerp(b.Shown, want, 1f - Mathf.Exp(-14f * dt)).normalized;

            // From what the snout did this frame at the speed it was going, so the same turn leans about the same at every pace and stops when the turn stops.
            float yawRate = Vector3.SignedAngle(before, b.Shown, Vector3.up) / dt;
            // A 40 deg/s turn at speed 1 leans by 10 degrees. The speed is floored at 0.3 so slow
            // turns still lean a little, and the lean stops at 14 degrees either way.
            float target = Mathf.Clamp(-yawRate * 0.25f * Mathf.Max(0.3f, b.Speed), -14f, 14f);

            b.Lean = Mathf.Lerp(b.Lean, target, 1f - Mathf.Exp(-5f * dt));

            Quaternion dir = Quaternion.LookRotation(b.Flip ? -b.Shown : b.Shown, Vector3.up);
            // A model facing backwards rolls the other way about its own axis, so the lean is
            // negated to bank the same way in world space.
            float side = b.Flip ? -1f : 1f;
            b.Visual.position = c.transform.TransformPoint(b.VisualPos) + Vector3.up * (Plugin.SerpentLift.Value + breathe);
            // The rotation is built from the rest rotation each frame and never added onto the
            // last one, so sway and lean never drift.
            b.Visual.rotation = dir * Quaternion.Euler(0f, sway, weave + b.Lean * side) * b.VisualRot;
        }

        // The seat is hung off the head bone, in the direction the animation has the head pointing.
        if (b.Head != null)
        {
            Vector3 snout = Snout(b, c);
            seat.position = b.Head.position + Vector3.up * Plugin.SerpentSeatUp.Value - snout * Plugin.SerpentSeatBack.Value;
            seat.rotation = Quaternion.LookRotation(snout, Vector3.up);
        }
    }

    // Off the creature, so the next one starts from where it is by itself.
    internal static void ResetBody(Character c)
    {
        if (c == null || !Bodies.TryGetValue(c, out Body b)) return;
        if (b.Visual != null)
        {
            b.Visual.localPosition = b.VisualPos;
            b.Visual.localRotation = b.VisualRot;
        }
        b.Heading = b.Shown = Vector3.zero;
        b.Lean = 0f;
        b.Speed = 0f;
    }

    // ----- The food bar -----

    // Seconds before the aground message may show again.
    private const float MessageShown = 4f;
    private const float BarWidth = 280f;

    private static GameObject _bar;
    private static GuiBar[] _fills;
    private static Image[] _fishes;

    internal static void UpdateBar()
    {
        Character c = Mount.RiddenCharacter();
        bool show = c != null && IsSeaMount(c) && Hud.instance != null;

        if (!show)
        {
            if (_bar != null && _bar.activeSelf) _bar.SetActive(false);
            return;
        }

        // The bar is built the first time it is needed. If no stamina bar exists yet, the build is
        // tried again next frame.
        if (_bar == null && !MakeBar()) return;
        if (!_bar.activeSelf) _bar.SetActive(true);

        float food = Mathf.Clamp(Food(c), 0f, MaxFood);
        foreach (GuiBar bar in _fills) if (bar != null) bar.SetValue(food / MaxFood);

        // A fish lights up with each whole fish's worth of food and goes grey when there is none left of it.
        for (int i = 0; i < _fishes.Length; i++)
        {
            if (_fishes[i] == null) continue;
            // The 0.001 keeps a fish lit when the food is a hair under a whole number, as it is
            // after feeding.
            _fishes[i].color = food >= i + 1 - 0.001f
                ? Color.white
                : new Color(0.3f, 0.3f, 0.3f, 0.9f);
        }

        // Above the stamina bar, which moves when the action bar does.
        RectTransform stamina = Hud.instance.m_staminaBar2Root;
        RectTransform rt = _bar.GetComponent<RectTransform>();
        // 46 units above the stamina bar, set again each frame so it follows when the stamina bar
        // moves.
        if (stamina != null && rt != null) rt.anchoredPosition = stamina.anchoredPosition + new Vector2(0f, 46f);
    }

    private static bool MakeBar()
    {
        RectTransform stamina = Hud.instance.m_staminaBar2Root;
        if (stamina == null) return false;

        // A copy of the stamina bar itself: the same pieces, the same sprites, the same way they move around.
        _bar = UnityEngine.Object.Instantiate(stamina.gameObject, stamina.parent, false);
        _bar.name = "Evremex_SerpentFood";

        // What the built bar brings with it: its animator would play its own animation on it, its labels say "Stamina", and the pieces arrive hidden.
        foreach (Animator anim in _bar.GetComponentsInChildren<Animator>(true)) UnityEngine.Object.Destroy(anim);
        foreach (TMP_Text label in _bar.GetComponentsInChildren<TMP_Text>(true)) label.gameObject.SetActive(false);
        CanvasGroup group = _bar.GetComponent<CanvasGroup>();
        foreach (CanvasGroup cg in _bar.GetComponentsInChildren<CanvasGroup>(true)) cg.alpha = 1f;
        foreach (Transform child in _bar.GetComponentsInChildren<Transform>(true))
        {
            // Every child but a label is switched on, because the copied pieces arrive hidden.
            if (child.GetComponent<TMP_Text>() == null) child.gameObject.SetActive(true);
        }

        // Every piece but the labels fully opaque and switched on.
        foreach (Graphic g in _bar.GetComponentsInChildren<Graphic>(true))
        {
            if (g is TMP_Text) continue;
            Color c = g.color;
            c.a = 1f;
            g.color = c;
            g.enabled = true;
            Plugin.Debug("[sea] bar part " + g.name + " colour " + g.color);
        }

        _fills = _bar.GetComponentsInChildren<GuiBar>(true);

        // The frame's edge buffer is added on so the fills still run the whole way across.
        RectTransform rt = _bar.GetComponent<RectTransform>();
        FieldInfo bufferField = AccessTools.Field(typeof(Hud), "m_staminaBarBorderBuffer");
        // The border falls back to 16 when the Hud has no such field.
        float border = bufferField != null ? Convert.ToSingle(bufferField.GetValue(Hud.instance)) : 16f;
        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, BarWidth + border);
        foreach (GuiBar bar in _fills) bar.SetWidth(BarWidth);

        // A fish at the end of each quarter, with a thin mark between the quarters.
        Sprite fish = null;
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Fish1") : null;
        Sprite[] icons = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons : null;
        if (icons != null && icons.Length > 0) fish = icons[0];

        _fishes = new Image[4];
        for (int i = 1; i <= 4; i++)
        {
            // Marks sit at each quarter of the fill width, offset by half the border: with a
            // border of 16 the marks fall at 78, 148, 218 and 288.
            float x = border / 2f + BarWidth * i / 4f;
            if (i < 4) Piece(rt, "divider", x, new Vector2(2f, 14f), null, new Color(0f, 0f, 0f, 0.75f));
            if (fish != null) _fishes[i - 1] = Piece(rt, "fish", x, new Vector2(30f, 30f), fish, Color.white);
        }

        Plugin.Debug("[sea] food bar made from " + stamina.gameObject.name + ", " + _fills.Length + " bars");
        return true;
    }

    private static Image Piece(RectTransform parent, string name, float x, Vector2 size, Sprite sprite, Color color)
    {
        GameObject go = new GameObject("Evremex_" + name, typeof(RectTransform), typeof(Image));
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = size;
        rt.anchoredPosition = new Vector2(x, 0f);
        Image img = go.GetComponent<Image>();
        img.sprite = sprite;
        img.color = color;
        img.preserveAspect = true;
        img.raycastTarget = false;
        return img;
    }
}
