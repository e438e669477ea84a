using HarmonyLib;
using UnityEngine;

namespace Evremex
{
    // The totem's pantry: a chest-like inventory the tamed critters at that
    // totem eat from.
    //
    //   - AddTo: adds the pantry node under the totem.
    //   - Dress: copies piece_chest's background and open/close effects.
    //   - Open: opens the inventory.
    //   - Feed: the periodic eater pass; reuses Feed.Fed and Food.Accepts.
    //   - DropFood: a torn-down totem's food is moved into CargoCrate
    //     instances; if the prefab is missing, it is scattered loose instead,
    //     so the food is still recoverable.
    [HarmonyPatch]
    internal static class Pantry
    {
        internal const int Width = 6;
        internal const int Height = 4;
        internal const float EverySeconds = 30f;

        internal static void AddTo(GameObject root, ZNetView nv)
        {
            GameObject pantry = new GameObject("pantry");
            pantry.layer = root.layer;
            pantry.transform.SetParent(root.transform, false);
            Container c = pantry.AddComponent<Container>();
            c.m_name = "Pantry";
            c.m_width = Width;
            c.m_height = Height;
            c.m_privacy = Container.PrivacySetting.Public;
            // The pantry saves through the totem's ZNetView, since the child object has none of
            // its own.
            c.m_rootObjectOverride = nv;
        }

        internal static void Dress(GameObject root)
        {
            Container mine = root.GetComponentInChildren<Container>(true);
            GameObject piece = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_chest") : null;
            Container source = piece != null ? piece.GetComponent<Container>() : null;
            // Missing either side leaves the pantry's default look.
            if (mine == null || source == null) return;
            mine.m_bkg = source.m_bkg;
            mine.m_openEffects = source.m_openEffects;
            mine.m_closeEffects = source.m_closeEffects;
        }

        internal static Container Of(Totem t)
        {
            return t != null ? t.GetComponentInChildren<Container>(true) : null;
        }

        internal static int Count(Totem t)
        {
            Container c = Of(t);
            Inventory inv = c != null ? c.GetInventory() : null;
            if (inv == null) return 0;
            int n = 0;
            // Counts items, not slots: stacks of 20 and 5 give 25.
            foreach (ItemDrop.ItemData item in inv.GetAllItems()) n += item.m_stack;
            return n;
        }

        internal static void Open(Totem t, Player p)
        {
            Container c = Of(t);
            // A totem without a pantry node: tell the player instead of throwing.
            if (c == null || c.GetInventory() == null)
            {
                p.Message(MessageHud.MessageType.Center, "This totem has no pantry yet. Build it again.");
                return;
            }
            c.Interact(p, false, false);
        }

        // A breeder that can take food right now.
        private static bool Breeder(Character c)
        {
            Procreation p = c.GetComponent<Procreation>();
            // A pregnant or full animal never takes food.
            if (p != null) return !Pairing.Pregnant(p) && !Pairing.Full(c);
            return Breed.GrownHare(c) || Herd.Adult(c);
        }

        internal static void Feed(Totem t, ZNetView nv)
        {
            // Only the owner runs the pass, so each animal is fed from one client's copy of the
            // pantry.
            if (!Plugin.Enabled.Value || nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            Container c = Of(t);
            Inventory inv = c != null ? c.GetInventory() : null;
            // Skipped while the pantry is open, so items don't change under a player's open view.
            if (inv == null || c.IsInUse() || inv.NrOfItems() == 0) return;
            foreach (Character a in Character.GetAllCharacters())
            {
                if (a == null || a.IsPlayer() || a.IsDead() || !a.IsTamed()) continue;
                // Only animals whose nearest totem is this one, so overlapping totems never feed
                // the same animal twice.
                if (Totem.Nearest(a.transform.position, Plugin.TotemRange.Value) != t) continue;
                if (Evremex.Feed.Fed(a, 600f)) continue;
                if (!Breeder(a)) continue;
                // One item per animal per pass: the first accepted item in inventory order.
                ItemDrop.ItemData slice = inv.GetAllItems().Find(i => Food.Accepts(a, i));
                if (slice == null) continue;
                // The clone keeps the item's data for FromPantry after RemoveOneItem lowers the
                // stack or removes the item.
                ItemDrop.ItemData consumed = slice.Clone();
                inv.RemoveOneItem(slice);
                Evremex.Feed.FromPantry(a, consumed);
                Plugin.Debug("[pantry] " + a.name + " eats " + consumed.m_shared.m_name + " from the totem's pantry");
                if (inv.NrOfItems() == 0) break; // the pantry is empty: no further eater this pass
            }
        }

        [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
        [HarmonyPostfix]
        private static void DropFood(Piece __instance)
        {
            Totem t = __instance.GetComponent<Totem>();
            Container c = t != null ? Of(t) : null;
            if (c == null || c.GetInventory() == null || c.GetInventory().NrOfItems() == 0) return;
            GameObject crate = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("CargoCrate") : null;
            Inventory dst = c.GetInventory();
            Vector3 where = __instance.transform.position + Vector3.up * 0.5f;
            // Several crates if needed, at most ten.
            for (int crates = 0; crates < 10 && dst.NrOfItems() > 0; crates++)
            {
                Container cc = crate != null ? Object.Instantiate(crate, where + UnityEngine.Random.insideUnitSphere, UnityEngine.Random.rotation).GetComponent<Container>() : null;
                if (cc == null || cc.GetInventory() == null) break; // no usable prefab: last-resort loose scatter below, not a crash
                cc.GetInventory().MoveAll(dst);
            }
            // Whatever ten crates could not hold, or all of it without a crate, drops loose. The
            // loop runs over a copy of the list.
            foreach (ItemDrop.ItemData it in dst.GetAllItems().ToArray())
                ItemDrop.DropItem(it, 0, where + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.Euler(0, UnityEngine.Random.Range(0, 360), 0));
            // The loose drops are new world items, so the pantry is emptied to keep them from also
            // staying in it.
            dst.RemoveAll();
            Plugin.Debug("[pantry] totem taken down: its food is left in " + (crate != null ? "a crate" : "a pile"));
        }
    }
}
