// Stand-in world (not the game's API): builds, after the plugin is loaded, the game's objects in the order the
// game wakes them, with the least content the mod's jobs touch, all with plain made-up values.
//   Land: flat ground at y = 31 where x < 200, sea beyond (floor at y = 20, water level 30); one terrain
//   collider (layer "terrain") for each. Biomes lie in bands along z (see Heightmap.FindBiome).
//   Creatures: Boar (+Boar_piggy), Wolf (+Wolf_cub), Lox (+Lox_Calf), Deer, Hare, Seal (+Seal_Pup), Neck, Serpent, Troll, Asksvin,
//   Hatchling; each draws its body skinned to its skeleton. Items: the materials, foods, trophies, tools and creature
//   weapons the mod names, and a harpoon (SpearChitin) whose hit harpoons; the recipes for
//   Hammer, Club, Torch, SaddleLox and SerpentStew. Shots: StaffFireball, StaffLightning, poison_spit_projectile. Pieces: piece_workbench, forge, blackforge, wood_pole,
//   piece_chest_wood, piece_chest, CargoCrate, rug_straw, fire_pit, piece_cookingstation, portal_wood,
//   dragoneggcup, and the tree Beech1. Effects: vfx_BloodHit, lightningAOE.
//   The local player stands on the ground at the origin.
//   The prefabs (creatures, items, pieces, effects) are built once a process under an inactive holder kept through
//   world changes, as the game's assets are; each world gets fresh ZNetScene/ObjectDB registries listing them.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Create clears any world still standing through Destroy, then builds the network and zone
/// singletons, the two terrain strips and the shared words. It builds the content only on the first
/// call, keeping it in the static lists and in s_byName. Fresh ZNetScene and ObjectDB objects are
/// filled from those lists while inactive, then the HUD and UI singletons follow, and the player
/// comes last. Inside BuildContent, Get and Drop find earlier templates by name, so each item must
/// be built before any recipe, piece cost, drop list, diet or station that names it. Spawn and
/// Ground read the live ZNetScene and ZoneSystem that Create sets up.
/// </summary>
public static class World
{
    private static readonly Color Grey = new Color(0.5f, 0.5f, 0.5f), Red = new Color(0.8f, 0.1f, 0.1f),
        Blue = new Color(0.2f, 0.3f, 0.8f), Yellow = new Color(0.9f, 0.8f, 0.2f), Green = new Color(0.3f, 0.6f, 0.2f);

    private static GameObject s_prefabs;
    private static readonly List<GameObject> s_items = new List<GameObject>();
    private static readonly List<GameObject> s_scene = new List<GameObject>();
    private static readonly List<Recipe> s_recipes = new List<Recipe>();

    // The ground (or water surface, out at sea) under a point.
    public static Vector3 Ground(float x, float z)
    {
        float h = x < ZoneSystem.Coast ? ZoneSystem.LandHeight : ZoneSystem.SeaFloorHeight;
        return new Vector3(x, Mathf.Max(h, ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f), z);
    }

    // A new object of a prefab (creature, piece or item) standing on the ground (or floating on the sea) at x, z.
    public static GameObject Spawn(string prefab, float x, float z)
    {
        GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (p == null) return null;
        // An item is let go a little above the ground and falls onto it.
        Vector3 at = Ground(x, z) + (p.GetComponent<ItemDrop>() != null ? Vector3.up * 0.5f : Vector3.zero);
        return UnityEngine.Object.Instantiate(p, at, Quaternion.identity);
    }

    public static void Create()
    {
        if (ZNet.instance != null || ZDOMan.instance != null) Destroy();

        GameObject net = new GameObject("_NetSceneRoot");
        net.AddComponent<ZNet>().m_worldUID = NewUID();
        new ZDOMan(NewUID());
        new ZRoutedRpc();

        GameObject zone = new GameObject("_ZoneSystem");
        zone.AddComponent<ZoneSystem>();
        Terrain("Land", -1000f, ZoneSystem.Coast, ZoneSystem.LandHeight);
        Terrain("SeaFloor", ZoneSystem.Coast, 3000f, ZoneSystem.SeaFloorHeight);

        Words();
        if (s_prefabs == null) BuildContent();

        // The registries get their content before they wake, as scene objects do.
        GameObject sceneGo = new GameObject("_ZNetScene");
        sceneGo.SetActive(false);
        sceneGo.AddComponent<ZNetScene>().m_prefabs = new List<GameObject>(s_scene);
        sceneGo.SetActive(true);

        GameObject dbGo = new GameObject("_ObjectDB");
        dbGo.SetActive(false);
        ObjectDB db = dbGo.AddComponent<ObjectDB>();
        db.m_items = new List<GameObject>(s_items);
        db.m_recipes = new List<Recipe>(s_recipes);
        db.m_StatusEffects = StatusEffects();
        dbGo.SetActive(true);

        MakeHud();
        new GameObject("_MessageHud").AddComponent<MessageHud>();
        new GameObject("_Chat").AddComponent<Chat>();
        new GameObject("_Console").AddComponent<Console>();
        new GameObject("_Tutorial").AddComponent<Tutorial>();
        GameObject cam = new GameObject("_GameCamera");
        cam.AddComponent<Camera>();
        cam.AddComponent<GameCamera>();
        new GameObject("_Minimap").AddComponent<Minimap>();
        new GameObject("_Menu").AddComponent<Menu>();
        new GameObject("_EnvMan").AddComponent<EnvMan>();
        new GameObject("_InventoryGui").AddComponent<InventoryGui>();
        new GameObject("_TextInput").AddComponent<TextInput>();
        new GameObject("_UnifiedPopup").AddComponent<UnifiedPopup>();

        SpawnPlayer();
    }

    // Ends the world: every scene object goes (a fresh engine scene; the prefabs stay) and the game's singletons with it.
    public static void Destroy()
    {
        EngineDriver.Reset();
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        Piece.ClearAll();
        EffectArea.ClearAll();
        TeleportWorld.ClearAll();
        Player.m_localPlayer = null;
    }

    private static long NewUID() => new System.Random().NextInt64(1L, long.MaxValue);

    private static int Layer(string name) => LayerMask.NameToLayer(name);

    private static string Word(string token, string text)
    {
        Localization.instance.AddWord(token, text);
        return "$" + token;
    }

    // The game's own words that the stand-ins and the mod show.
    private static void Words()
    {
        string[] words =
        {
            "hud_pet", "Pet", "hud_rename", "Rename", "hud_tamed", "Tamed", "hud_tameness", "Taming", "hud_tamehungry", "Hungry",
            "inventory_pickup", "Pick up", "piece_container_open", "Open", "piece_container_empty", "Empty",
            "piece_itemstand_empty", "Empty", "piece_itemstand_cantattach", "That doesn't fit here",
            "piece_fire_fuel", "Fuel", "msg_cantopen", "You can't open that", "msg_cantaddmore", "It can't take any more",
        };
        for (int i = 0; i + 1 < words.Length; i += 2) Word(words[i], words[i + 1]);
    }

    private static void Terrain(string name, float fromX, float toX, float top)
    {
        GameObject go = new GameObject("_Terrain_" + name);
        go.layer = Layer("terrain");
        go.transform.position = new Vector3((fromX + toX) * 0.5f, top - 5f, 0f);
        go.AddComponent<BoxCollider>().size = new Vector3(toX - fromX, 10f, 4000f);
        go.AddComponent<Heightmap>();
    }

    // A template under the inactive holder: it never wakes; copies of it do.
    private static GameObject Template(string name, string layer, bool networked = true)
    {
        if (s_prefabs == null)
        {
            s_prefabs = new GameObject("_WorldPrefabs");
            s_prefabs.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(s_prefabs);
        }
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_prefabs.transform, false);
        go.layer = Layer(layer);
        if (networked) go.AddComponent<ZNetView>().m_persistent = true;
        s_scene.Add(go);
        return go;
    }

    // A visible block without a collider.
    private static GameObject Look(Transform parent, string name, PrimitiveType shape, Vector3 at, Vector3 size, Color color)
    {
        GameObject g = GameObject.CreatePrimitive(shape);
        UnityEngine.Object.DestroyImmediate(g.GetComponent<Collider>());
        g.name = name;
        g.layer = parent.gameObject.layer;
        g.transform.SetParent(parent, false);
        g.transform.localPosition = at;
        g.transform.localScale = size;
        g.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name, color = color };
        return g;
    }

    private static Sprite Icon(string name, Color color)
    {
        Texture2D tex = new Texture2D(8, 8, TextureFormat.RGBA32, false);
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 8; x++)
                tex.SetPixel(x, y, color);
        tex.Apply();
        Sprite s = Sprite.Create(tex, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));
        s.name = name;
        return s;
    }

    // ---- items ----

    private static readonly Dictionary<string, GameObject> s_byName = new Dictionary<string, GameObject>();

    private static GameObject Get(string name) => s_byName.TryGetValue(name, out GameObject go) ? go : null;
    private static ItemDrop Drop(string name) => Get(name).GetComponent<ItemDrop>();

    private static ItemDrop.ItemData.SharedData Item(string name, string text, ItemDrop.ItemData.ItemType type, int stack,
        float weight, Color color)
    {
        GameObject go = Template(name, "item");
        go.AddComponent<Rigidbody>();
        // The box sits on the pivot, so a dropped item comes to rest on the ground.
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(0.3f, 0.3f, 0.3f);
        box.center = new Vector3(0f, 0.15f, 0f);
        Look(go.transform, "attach", PrimitiveType.Cube, new Vector3(0f, 0.15f, 0f), new Vector3(0.25f, 0.25f, 0.25f), color);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = go;
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        s.m_name = Word("item_" + name.ToLowerInvariant(), text);
        s.m_description = Word("item_" + name.ToLowerInvariant() + "_description", text + ".");
        s.m_itemType = type;
        s.m_maxStackSize = stack;
        s.m_weight = weight;
        s.m_icons = new[] { Icon(name, color) };
        s_items.Add(go);
        s_byName[name] = go;
        return s;
    }

    private static void Material(string names, Color color, int stack = 50, float weight = 1f)
    {
        foreach (string n in names.Split(','))
            Item(n, Spaced(n), ItemDrop.ItemData.ItemType.Material, stack, weight, color);
    }

    private static void Food(string name, float health, float stamina, Color color)
    {
        ItemDrop.ItemData.SharedData s = Item(name, Spaced(name), ItemDrop.ItemData.ItemType.Consumable, 20, 0.3f, color);
        s.m_food = health;
        s.m_foodStamina = stamina;
        s.m_foodBurnTime = 1200f;
        s.m_foodRegen = 1f;
    }

    // A creature's weapon: an item whose attack has an animation, and maybe a projectile.
    private static GameObject Weapon(string name, HitData.DamageTypes damage, string animation, GameObject projectile = null)
    {
        ItemDrop.ItemData.SharedData s = Item(name, Spaced(name), ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 1f, Grey);
        s.m_damages = damage;
        s.m_attack = new Attack { m_attackAnimation = animation, m_attackProjectile = projectile };
        return Get(name);
    }

    private static string Spaced(string name)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        foreach (char c in name.Replace("_", " "))
        {
            if (char.IsUpper(c) && sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
            sb.Append(c);
        }
        return sb.ToString();
    }

    private static GameObject Projectile(string name, Color color)
    {
        GameObject go = Template(name, "Default", false);
        go.AddComponent<SphereCollider>().radius = 0.2f;
        go.AddComponent<Projectile>();
        Look(go.transform, "model", PrimitiveType.Sphere, Vector3.zero, new Vector3(0.4f, 0.4f, 0.4f), color);
        return go;
    }

    private static void Recipe(string item, string station, params (string item, int amount)[] cost)
    {
        Recipe r = ScriptableObject.CreateInstance<Recipe>();
        r.name = "Recipe_" + item;
        r.m_item = Drop(item);
        GameObject st = Get(station);
        r.m_craftingStation = st != null ? st.GetComponent<CraftingStation>() : null;
        List<Piece.Requirement> req = new List<Piece.Requirement>();
        foreach (var (name, amount) in cost) req.Add(new Piece.Requirement { m_resItem = Drop(name), m_amount = amount });
        r.m_resources = req.ToArray();
        s_recipes.Add(r);
    }

    // ---- pieces ----

    private static GameObject PieceTemplate(string name, string text, Vector3 size, Color color, params (string item, int amount)[] cost)
    {
        GameObject go = Template(name, "piece");
        go.AddComponent<BoxCollider>().center = new Vector3(0f, size.y * 0.5f, 0f);
        go.GetComponent<BoxCollider>().size = size;
        Look(go.transform, "model", PrimitiveType.Cube, new Vector3(0f, size.y * 0.5f, 0f), size, color);
        Piece p = go.AddComponent<Piece>();
        p.m_name = Word("piece_" + name.ToLowerInvariant(), text);
        p.m_description = text + ".";
        List<Piece.Requirement> req = new List<Piece.Requirement>();
        foreach (var (item, amount) in cost) req.Add(new Piece.Requirement { m_resItem = Drop(item), m_amount = amount });
        p.m_resources = req.ToArray();
        go.AddComponent<WearNTear>().m_health = 400f;
        s_byName[name] = go;
        return go;
    }

    private static Container Chest(GameObject go, string name, int w, int h)
    {
        Container c = go.AddComponent<Container>();
        c.m_name = name;
        c.m_width = w;
        c.m_height = h;
        c.m_bkg = Icon(go.name + "_bkg", new Color(0.4f, 0.3f, 0.2f));
        return c;
    }

    private static void BuildContent()
    {
        s_byName.Clear();
        Color wood = new Color(0.55f, 0.4f, 0.25f), hide = new Color(0.6f, 0.45f, 0.3f), metal = new Color(0.6f, 0.6f, 0.65f);

        Material("Wood,FineWood,YggdrasilWood", wood);
        Material("Stone,Flint,Obsidian,Crystal,Thunderstone", Grey);
        Material("LeatherScraps,DeerHide,TrollHide,WolfPelt,LoxPelt,LinenThread,JuteRed,Carapace", hide);
        Material("Bronze,Iron,Silver,BlackMetal", metal);
        Material("FreezeGland,SurtlingCore,Ooze,Resin,Dandelion", new Color(0.5f, 0.7f, 0.6f));
        Material("RawMeat,DeerMeat,WolfMeat,LoxMeat,SerpentMeat,HareMeat,NeckTail,FishRaw,Carrot", new Color(0.8f, 0.3f, 0.3f));
        Item("DragonEgg", "Dragon Egg", ItemDrop.ItemData.ItemType.Material, 1, 100f, new Color(0.8f, 0.8f, 0.9f));
        foreach (string t in new[] { "Boar", "Deer", "Wolf", "Lox", "Hare", "Neck", "Serpent", "Troll", "Hatchling" })
            Item("Trophy" + t, t + " trophy", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, Color.white);

        Food("Raspberry", 7f, 20f, Red);
        Food("Blueberries", 8f, 25f, Blue);
        Food("Mushroom", 15f, 15f, Color.white);
        Food("Honey", 8f, 35f, Yellow);
        Food("CookedMeat", 30f, 10f, new Color(0.5f, 0.25f, 0.2f));
        Food("SerpentMeatCooked", 45f, 15f, new Color(0.5f, 0.3f, 0.3f));
        Food("SerpentStew", 80f, 26f, new Color(0.6f, 0.35f, 0.3f));
        Item("Fish1", "Perch", ItemDrop.ItemData.ItemType.Fish, 1, 2f, new Color(0.4f, 0.6f, 0.8f));

        ItemDrop.ItemData.SharedData club = Item("Club", "Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 2f, wood);
        club.m_damages = new HitData.DamageTypes { m_blunt = 12f };
        club.m_attack = new Attack { m_attackAnimation = "swing_axe" };
        ItemDrop.ItemData.SharedData torch = Item("Torch", "Torch", ItemDrop.ItemData.ItemType.Torch, 1, 1f, new Color(1f, 0.6f, 0.2f));
        torch.m_damages = new HitData.DamageTypes { m_blunt = 4f, m_fire = 4f };
        torch.m_attack = new Attack { m_attackAnimation = "swing_axe" };
        Item("HelmetMidsummerCrown", "Midsummer crown", ItemDrop.ItemData.ItemType.Helmet, 1, 1f, Yellow);
        Item("SaddleLox", "Lox saddle", ItemDrop.ItemData.ItemType.Utility, 1, 10f, hide);
        // The harpoon is thrown; what it strikes is caught (Harpooned).
        ItemDrop.ItemData.SharedData harpoon = Item("SpearChitin", "Abyssal harpoon", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 2f, Grey);
        harpoon.m_damages = new HitData.DamageTypes { m_pierce = 10f };
        harpoon.m_attack = new Attack { m_attackAnimation = "throw", m_attackProjectile = Projectile("harpoon_projectile", Grey),
            m_projectileVel = 20f, m_projectileAccuracy = 0f };
        harpoon.m_attackStatusEffect = ScriptableObject.CreateInstance<SE_Harpooned>();
        harpoon.m_attackStatusEffect.name = "Harpooned";

        // Creature weapons and shots.
        GameObject cold = Projectile("hatchling_cold_projectile", new Color(0.7f, 0.9f, 1f));
        GameObject rock = Projectile("troll_throw_projectile", Grey);
        GameObject[] boarW = { Weapon("boar_base_attack", new HitData.DamageTypes { m_blunt = 10f }, "attack") };
        GameObject[] wolfW = { Weapon("wolf_bite", new HitData.DamageTypes { m_blunt = 20f }, "attack") };
        GameObject[] loxW = { Weapon("lox_bite", new HitData.DamageTypes { m_blunt = 60f }, "attack") };
        GameObject[] neckW = { Weapon("neck_bite", new HitData.DamageTypes { m_blunt = 6f }, "attack") };
        GameObject[] serpentW = { Weapon("serpent_bite", new HitData.DamageTypes { m_blunt = 60f }, "attack") };
        GameObject[] trollW = { Weapon("troll_throw", new HitData.DamageTypes { m_blunt = 60f }, "throw", rock),
                                Weapon("troll_punch", new HitData.DamageTypes { m_blunt = 50f }, "attack") };
        GameObject[] drakeW = { Weapon("hatchling_spit_cold", new HitData.DamageTypes { m_frost = 20f }, "attack", cold) };

        // Pieces and the hammer that builds them.
        GameObject bench = PieceTemplate("piece_workbench", "Workbench", new Vector3(2f, 1f, 1f), wood, ("Wood", 10));
        bench.AddComponent<CraftingStation>().m_name = bench.GetComponent<Piece>().m_name;
        GameObject forge = PieceTemplate("forge", "Forge", new Vector3(2f, 1.5f, 2f), metal, ("Stone", 4), ("Bronze", 2));
        forge.AddComponent<CraftingStation>().m_name = forge.GetComponent<Piece>().m_name;
        GameObject black = PieceTemplate("blackforge", "Black forge", new Vector3(2f, 1.5f, 2f), Color.black, ("Stone", 10), ("BlackMetal", 5));
        black.AddComponent<CraftingStation>().m_name = black.GetComponent<Piece>().m_name;
        GameObject pole = PieceTemplate("wood_pole", "Wood pole", new Vector3(0.2f, 2f, 0.2f), wood, ("Wood", 1));
        Chest(PieceTemplate("piece_chest_wood", "Chest", new Vector3(1f, 0.7f, 0.6f), wood, ("Wood", 10)), "$piece_piece_chest_wood", 5, 2);
        Chest(PieceTemplate("piece_chest", "Reinforced chest", new Vector3(1.2f, 0.8f, 0.7f), metal, ("FineWood", 10), ("Iron", 2)),
            "$piece_piece_chest", 6, 4);
        GameObject rug = PieceTemplate("rug_straw", "Straw rug", new Vector3(2f, 0.05f, 3f), Yellow, ("Wood", 2));
        rug.GetComponent<BoxCollider>().center = new Vector3(0f, 0.025f, 0f);
        GameObject cooking = PieceTemplate("piece_cookingstation", "Cooking station", new Vector3(1.5f, 1f, 0.5f), metal, ("Iron", 2));
        CookingStation cs = cooking.AddComponent<CookingStation>();
        cs.m_conversion.Add(new CookingStation.ItemConversion { m_from = Drop("RawMeat"), m_to = Drop("CookedMeat") });
        cs.m_conversion.Add(new CookingStation.ItemConversion { m_from = Drop("SerpentMeat"), m_to = Drop("SerpentMeatCooked") });

        GameObject fire = PieceTemplate("fire_pit", "Campfire", new Vector3(1.2f, 0.4f, 1.2f), new Color(0.9f, 0.4f, 0.1f), ("Stone", 5), ("Wood", 2));
        Fireplace fp = fire.AddComponent<Fireplace>();
        fp.m_name = fire.GetComponent<Piece>().m_name;
        fp.m_fuelItem = Drop("Wood");
        fp.m_secPerFuel = 5000f;
        GameObject heat = new GameObject("heat");
        heat.transform.SetParent(fire.transform, false);
        heat.layer = Layer("Default");
        SphereCollider heatCol = heat.AddComponent<SphereCollider>();
        heatCol.radius = 3f;
        heatCol.isTrigger = true;
        heat.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat | EffectArea.Type.Fire;
        fp.m_enabledObject = heat;

        GameObject portal = PieceTemplate("portal_wood", "Portal", new Vector3(2f, 3f, 0.3f), new Color(0.3f, 0.2f, 0.5f),
            ("FineWood", 20), ("SurtlingCore", 2));
        Word("piece_portal", "Portal");
        Word("piece_portal_tag", "Tag");
        Word("piece_portal_connected", "(connected)");
        Word("piece_portal_unconnected", "(not connected)");
        Word("piece_portal_settag", "Set tag");
        Word("msg_portal_unconnected", "The portal is not connected");
        portal.AddComponent<TeleportWorld>();
        GameObject trigger = new GameObject("trigger");
        trigger.transform.SetParent(portal.transform, false);
        trigger.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        trigger.layer = Layer("Default");
        BoxCollider tc = trigger.AddComponent<BoxCollider>();
        tc.size = new Vector3(1.6f, 2.6f, 1f);
        tc.isTrigger = true;
        trigger.AddComponent<TeleportWorldTrigger>();

        GameObject cup = PieceTemplate("dragoneggcup", "Dragon egg cup", new Vector3(1f, 1f, 1f), Grey, ("Stone", 4));
        ItemStand stand = cup.AddComponent<ItemStand>();
        stand.m_name = cup.GetComponent<Piece>().m_name;
        stand.m_supportedItems.Add(Drop("DragonEgg"));

        GameObject crate = Template("CargoCrate", "piece");
        crate.AddComponent<BoxCollider>().size = new Vector3(0.8f, 0.8f, 0.8f);
        Look(crate.transform, "model", PrimitiveType.Cube, Vector3.zero, new Vector3(0.8f, 0.8f, 0.8f), wood);
        Chest(crate, Word("piece_cargocrate", "Cargo crate"), 4, 2);

        GameObject tree = Template("Beech1", "static_solid");
        CapsuleCollider trunk = tree.AddComponent<CapsuleCollider>();
        trunk.radius = 0.4f;
        trunk.height = 10f;
        trunk.center = new Vector3(0f, 5f, 0f);
        Look(tree.transform, "trunk", PrimitiveType.Cylinder, new Vector3(0f, 5f, 0f), new Vector3(0.8f, 5f, 0.8f), wood);
        tree.AddComponent<TreeBase>();

        GameObject table = new GameObject("_HammerPieceTable");
        table.transform.SetParent(s_prefabs.transform, false);
        PieceTable pieces = table.AddComponent<PieceTable>();
        foreach (GameObject p in new[] { bench, forge, black, pole, Get("piece_chest_wood"), Get("piece_chest"), rug, cooking, fire, portal, cup })
            pieces.m_pieces.Add(p);
        ItemDrop.ItemData.SharedData hammer = Item("Hammer", "Hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f, wood);
        hammer.m_buildPieces = pieces;

        Recipe("Hammer", "", ("Wood", 3), ("Stone", 2));
        Recipe("Club", "", ("Wood", 6));
        Recipe("Torch", "", ("Wood", 1), ("Resin", 1));
        Recipe("SaddleLox", "piece_workbench", ("LoxPelt", 5), ("LinenThread", 10));
        Recipe("SerpentStew", "piece_cookingstation", ("SerpentMeatCooked", 1), ("Mushroom", 1), ("Honey", 2));

        // Effects.
        GameObject blood = Template("vfx_BloodHit", "Default", false);
        blood.AddComponent<TimedDestruction>();
        GameObject aoeGo = Template("lightningAOE", "Default", false);
        aoeGo.AddComponent<SphereCollider>().isTrigger = true;
        Aoe aoe = aoeGo.AddComponent<Aoe>();
        aoe.m_radius = 4f;
        aoe.m_damage = new HitData.DamageTypes { m_lightning = 50f };

        // Creatures.
        Creatures(boarW, wolfW, loxW, neckW, serpentW, trollW, drakeW);

        // Staffs and a spit whose shots the drakes' other elements borrow.
        Weapon("StaffFireball", new HitData.DamageTypes { m_fire = 40f }, "staff_fireball", Projectile("staff_fireball_projectile", Red));
        Weapon("StaffLightning", new HitData.DamageTypes { m_lightning = 30f }, "staff_lightning", Projectile("staff_lightning_projectile", Yellow));
        Projectile("poison_spit_projectile", Green);
    }

    // ---- creatures ----

    private static readonly AnimatorControllerParameter[] CreatureParameters =
    {
        new AnimatorControllerParameter { name = "forward_speed", type = AnimatorControllerParameterType.Float },
        new AnimatorControllerParameter { name = "sideway_speed", type = AnimatorControllerParameterType.Float },
        new AnimatorControllerParameter { name = "turn_speed", type = AnimatorControllerParameterType.Float },
        new AnimatorControllerParameter { name = "flying", type = AnimatorControllerParameterType.Bool },
        new AnimatorControllerParameter { name = "onGround", type = AnimatorControllerParameterType.Bool },
        new AnimatorControllerParameter { name = "inWater", type = AnimatorControllerParameterType.Bool },
        new AnimatorControllerParameter { name = "jump", type = AnimatorControllerParameterType.Trigger },
        new AnimatorControllerParameter { name = "attack", type = AnimatorControllerParameterType.Trigger },
        new AnimatorControllerParameter { name = "throw", type = AnimatorControllerParameterType.Trigger },
    };

    private static readonly string[] PlayerPoses =
        { "attach_lox", "attach_asksvin", "attach_sitship", "attach_chair", "attach_bed", "attach_throne" };

    private static AnimatorControllerParameter[] PlayerParameters()
    {
        List<AnimatorControllerParameter> list = new List<AnimatorControllerParameter>(CreatureParameters)
        {
            new AnimatorControllerParameter { name = "throw_bomb", type = AnimatorControllerParameterType.Trigger },
            new AnimatorControllerParameter { name = "crouching", type = AnimatorControllerParameterType.Bool },
            new AnimatorControllerParameter { name = "blocking", type = AnimatorControllerParameterType.Bool },
            new AnimatorControllerParameter { name = "interact", type = AnimatorControllerParameterType.Trigger },
            new AnimatorControllerParameter { name = "swing_axe", type = AnimatorControllerParameterType.Trigger },
        };
        foreach (string pose in PlayerPoses)
            list.Add(new AnimatorControllerParameter { name = pose, type = AnimatorControllerParameterType.Bool });
        return list.ToArray();
    }

    // The visual: an animator over a plain skeleton (Hips, Spine, Spine1, Spine2, Neck, Head, legs, arms)
    // and a body skinned to it (a sphere, each vertex following its nearest bone).
    private static Animator Visual(Transform root, float height, Color color, AnimatorControllerParameter[] parameters)
    {
        GameObject visual = new GameObject("Visual");
        visual.layer = root.gameObject.layer;
        visual.transform.SetParent(root, false);
        Animator an = visual.AddComponent<Animator>();
        an.parameters = parameters;
        an.Play("Movement");   // the controller's entry state: one locomotion state, blended by forward_speed
        Transform Bone(Transform parent, string name, Vector3 at)
        {
            GameObject b = new GameObject(name);
            b.transform.SetParent(parent, false);
            b.transform.localPosition = at;
            return b.transform;
        }
        float h = height;
        Transform hips = Bone(visual.transform, "Hips", new Vector3(0f, h * 0.5f, 0f));
        Transform spine = Bone(hips, "Spine", new Vector3(0f, h * 0.1f, 0f));
        Transform spine1 = Bone(spine, "Spine1", new Vector3(0f, h * 0.1f, 0f));
        Transform spine2 = Bone(spine1, "Spine2", new Vector3(0f, h * 0.1f, 0f));
        Transform neck = Bone(spine2, "Neck", new Vector3(0f, h * 0.08f, 0f));
        Bone(neck, "Head", new Vector3(0f, h * 0.08f, 0f));
        Bone(hips, "LeftUpLeg", new Vector3(-0.1f, 0f, 0f));
        Bone(hips, "RightUpLeg", new Vector3(0.1f, 0f, 0f));
        Bone(spine2, "LeftHand", new Vector3(-0.3f, 0f, 0.2f));
        Bone(spine2, "RightHand", new Vector3(0.3f, 0f, 0.2f));
        GameObject body = Look(visual.transform, "body", PrimitiveType.Sphere, new Vector3(0f, height * 0.5f, 0f),
            new Vector3(height * 0.6f, height * 0.8f, height), color);
        Material material = body.GetComponent<MeshRenderer>().sharedMaterial;
        Mesh sphere = body.GetComponent<MeshFilter>().sharedMesh;
        UnityEngine.Object.DestroyImmediate(body.GetComponent<MeshRenderer>());
        UnityEngine.Object.DestroyImmediate(body.GetComponent<MeshFilter>());
        Transform[] bones = hips.GetComponentsInChildren<Transform>(true);
        Vector3[] verts = sphere.vertices;
        BoneWeight[] weights = new BoneWeight[verts.Length];
        for (int i = 0; i < verts.Length; i++)
        {
            Vector3 at = body.transform.TransformPoint(verts[i]);
            for (int b = 1; b < bones.Length; b++)
                if (Vector3.Distance(at, bones[b].position) < Vector3.Distance(at, bones[weights[i].boneIndex0].position))
                    weights[i].boneIndex0 = b;
            weights[i].weight0 = 1f;
        }
        Matrix4x4[] bind = new Matrix4x4[bones.Length];
        for (int b = 0; b < bones.Length; b++) bind[b] = bones[b].worldToLocalMatrix * body.transform.localToWorldMatrix;
        SkinnedMeshRenderer skinned = body.AddComponent<SkinnedMeshRenderer>();
        skinned.sharedMesh = new Mesh { name = "body", vertices = verts, normals = sphere.normals, uv = sphere.uv,
            triangles = sphere.triangles, boneWeights = weights, bindposes = bind };
        skinned.bones = bones;
        skinned.rootBone = hips;
        skinned.sharedMaterial = material;
        // The body's skin texture, in its colour (the mod's recolouring reads it).
        Texture2D skin = new Texture2D(8, 8, TextureFormat.RGBA32, false) { name = "skin" };
        for (int i = 0; i < 64; i++) skin.SetPixel(i % 8, i / 8, color);
        skin.Apply();
        material.mainTexture = skin;
        return an;
    }

    private static Character Creature(string name, string text, bool humanoid, bool monster, Character.Faction faction,
        float health, float height, float radius, Color color, GameObject[] weapons = null)
    {
        GameObject go = Template(name, "character");
        Rigidbody rb = go.AddComponent<Rigidbody>();
        rb.mass = 50f;
        CapsuleCollider col = go.AddComponent<CapsuleCollider>();
        col.radius = radius;
        col.height = height;
        col.center = new Vector3(0f, height * 0.5f, 0f);
        go.AddComponent<ZSyncAnimation>();
        Visual(go.transform, height, color, CreatureParameters);
        Character c = humanoid ? go.AddComponent<Humanoid>() : go.AddComponent<Character>();
        c.m_name = Word("enemy_" + name.ToLowerInvariant(), text);
        c.m_faction = faction;
        c.m_health = health;
        c.m_walkSpeed = 1.6f;
        c.m_speed = 3f;
        c.m_runSpeed = 6f;
        c.m_swimSpeed = 2f;
        c.m_acceleration = 0.6f;
        c.m_jumpForce = 8f;
        if (humanoid && weapons != null) ((Humanoid)c).m_defaultItems = weapons;
        if (monster) go.AddComponent<MonsterAI>();
        else go.AddComponent<AnimalAI>();
        s_byName[name] = go;
        return c;
    }

    private static void Drops(Character c, params string[] items)
    {
        CharacterDrop drop = c.gameObject.AddComponent<CharacterDrop>();
        drop.m_drops ??= new();
        foreach (string item in items) drop.m_drops.Add(new() { m_prefab = Get(item) });
    }

    private static void Eats(Character c, params string[] items)
    {
        List<ItemDrop> list = new List<ItemDrop>();
        foreach (string item in items) list.Add(Drop(item));
        c.GetComponent<MonsterAI>().m_consumeItems = list;
    }

    private static void Breeds(Character c, string offspring)
    {
        c.gameObject.AddComponent<Tameable>();
        Procreation p = c.gameObject.AddComponent<Procreation>();
        p.m_offspring = Get(offspring);
        p.m_maxCreatures = 4;
        p.m_totalCheckRange = 10f;
        p.m_updateInterval = 10f;
    }

    private static void GrowsInto(Character baby, string grown)
    {
        baby.gameObject.AddComponent<Growup>().m_grownPrefab = Get(grown);
        baby.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
    }

    private static void Creatures(GameObject[] boarW, GameObject[] wolfW, GameObject[] loxW, GameObject[] neckW,
        GameObject[] serpentW, GameObject[] trollW, GameObject[] drakeW)
    {
        Color brown = new Color(0.45f, 0.3f, 0.2f);
        Character.Faction animals = Character.Faction.AnimalsVeg, monsters = Character.Faction.ForestMonsters;

        Character boar = Creature("Boar", "Boar", true, true, animals, 20f, 1.35f, 0.45f, brown, boarW);
        Drops(boar, "RawMeat", "LeatherScraps", "TrophyBoar");
        Eats(boar, "Raspberry", "Blueberries", "Carrot", "Mushroom");
        Character piggy = Creature("Boar_piggy", "Piggy", true, true, animals, 10f, 0.5f, 0.25f, brown, boarW);
        GrowsInto(piggy, "Boar");
        piggy.gameObject.AddComponent<Tameable>();
        Breeds(boar, "Boar_piggy");

        Character wolf = Creature("Wolf", "Wolf", true, true, Character.Faction.MountainMonsters, 80f, 1.5f, 0.5f, Grey, wolfW);
        Drops(wolf, "WolfMeat", "WolfPelt", "TrophyWolf");
        Eats(wolf, "RawMeat", "DeerMeat", "WolfMeat", "LoxMeat", "HareMeat");
        Character cub = Creature("Wolf_cub", "Wolf cub", true, true, Character.Faction.MountainMonsters, 30f, 0.6f, 0.3f, Grey, wolfW);
        GrowsInto(cub, "Wolf");
        cub.gameObject.AddComponent<Tameable>();
        Breeds(wolf, "Wolf_cub");

        Character lox = Creature("Lox", "Lox", true, true, Character.Faction.PlainsMonsters, 1000f, 3.2f, 1.6f, brown, loxW);
        Drops(lox, "LoxMeat", "LoxPelt", "TrophyLox");
        Eats(lox, "Blueberries", "Carrot", "Mushroom");
        Character calf = Creature("Lox_Calf", "Lox calf", true, true, Character.Faction.PlainsMonsters, 300f, 1.6f, 0.8f, brown, loxW);
        GrowsInto(calf, "Lox");
        calf.gameObject.AddComponent<Tameable>();
        Breeds(lox, "Lox_Calf");
        lox.GetComponent<Tameable>().m_saddleItem = Drop("SaddleLox");

        Character deer = Creature("Deer", "Deer", false, false, animals, 10f, 1.4f, 0.5f, new Color(0.7f, 0.5f, 0.3f));
        Drops(deer, "DeerMeat", "DeerHide", "TrophyDeer");
        Character hare = Creature("Hare", "Hare", false, false, animals, 20f, 0.4f, 0.2f, new Color(0.8f, 0.8f, 0.75f));
        Drops(hare, "HareMeat", "LeatherScraps", "TrophyHare");
        Character seal = Creature("Seal", "Seal", false, false, animals, 40f, 0.8f, 0.6f, Grey);
        Drops(seal, "RawMeat");
        Creature("Seal_Pup", "Seal pup", false, false, animals, 15f, 0.4f, 0.3f, Grey);
        Character neckC = Creature("Neck", "Neck", true, true, monsters, 5f, 0.6f, 0.3f, Green, neckW);
        Drops(neckC, "NeckTail", "TrophyNeck");
        Character serpent = Creature("Serpent", "Sea serpent", true, true, Character.Faction.SeaMonsters, 800f, 2f, 1.2f,
            new Color(0.2f, 0.4f, 0.3f), serpentW);
        Drops(serpent, "SerpentMeat", "TrophySerpent");
        Character troll = Creature("Troll", "Troll", true, true, monsters, 600f, 4.5f, 1f, new Color(0.3f, 0.4f, 0.6f), trollW);
        Drops(troll, "TrollHide", "TrophyTroll");
        GameObject[] asksvinW = { Weapon("asksvin_bite", new HitData.DamageTypes { m_slash = 30f }, "attack"),
                                  Weapon("asksvin_tail", new HitData.DamageTypes { m_blunt = 45f }, "attack") };
        Character asksvin = Creature("Asksvin", "Asksvin", true, true, Character.Faction.PlainsMonsters, 350f, 2f, 0.6f,
            new Color(0.35f, 0.3f, 0.25f), asksvinW);
        asksvin.gameObject.AddComponent<Tameable>();
        Character drake = Creature("Hatchling", "Drake", true, true, Character.Faction.MountainMonsters, 100f, 1.4f, 0.6f, Color.white, drakeW);
        drake.m_flySlowSpeed = 5f;
        drake.m_flyFastSpeed = 12f;
        MonsterAI drakeAI = drake.GetComponent<MonsterAI>();
        drakeAI.m_randomFly = true;
        drakeAI.m_flyAltitudeMin = 3f;
        drakeAI.m_flyAltitudeMax = 10f;
        Drops(drake, "FreezeGland", "TrophyHatchling");
        Eats(drake, "RawMeat", "SerpentMeat", "WolfMeat");
    }

    private static List<StatusEffect> StatusEffects()
    {
        List<StatusEffect> list = new List<StatusEffect>();
        StatusEffect Add(StatusEffect se, string name, string text)
        {
            se.name = name;
            se.m_name = Word("se_" + name.ToLowerInvariant(), text);
            se.m_icon = Icon("se_" + name, Color.white);
            list.Add(se);
            return se;
        }
        Add(ScriptableObject.CreateInstance<SE_Burning>(), "Burning", "Burning");
        Add(ScriptableObject.CreateInstance<SE_Harpooned>(), "Harpooned", "Harpooned");
        Add(ScriptableObject.CreateInstance<StatusEffect>(), "Poison", "Poisoned");
        Add(ScriptableObject.CreateInstance<StatusEffect>(), "Frost", "Freezing");
        Add(ScriptableObject.CreateInstance<StatusEffect>(), "Lightning", "Shocked");
        return list;
    }

    // ---- the HUD and the player ----

    private static void MakeHud()
    {
        GameObject hudGo = new GameObject("_Hud", typeof(RectTransform));
        Hud hud = hudGo.AddComponent<Hud>();
        GameObject bar = new GameObject("StaminaBar2", typeof(RectTransform), typeof(CanvasGroup));
        bar.transform.SetParent(hudGo.transform, false);
        GameObject fill = new GameObject("bar", typeof(RectTransform), typeof(UnityEngine.UI.Image));
        fill.transform.SetParent(bar.transform, false);
        fill.AddComponent<GuiBar>();
        hud.m_staminaBar2Root = (RectTransform)bar.transform;
    }

    private static void SpawnPlayer()
    {
        GameObject go = new GameObject("Player");
        go.SetActive(false);
        go.layer = Layer("character");
        go.transform.position = Ground(0f, 0f);
        go.AddComponent<Rigidbody>().mass = 80f;
        CapsuleCollider col = go.AddComponent<CapsuleCollider>();
        col.radius = 0.4f;
        col.height = 1.85f;
        col.center = new Vector3(0f, 0.925f, 0f);
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncAnimation>();
        Animator an = Visual(go.transform, 1.85f, new Color(0.8f, 0.7f, 0.6f), PlayerParameters());
        VisEquipment vis = go.AddComponent<VisEquipment>();
        vis.m_leftHand = an.transform.Find("Hips/Spine/Spine1/Spine2/LeftHand");
        vis.m_rightHand = an.transform.Find("Hips/Spine/Spine1/Spine2/RightHand");
        vis.m_backTool = an.transform.Find("Hips/Spine/Spine1/Spine2");
        Player player = go.AddComponent<Player>();
        player.m_name = "Player";
        go.AddComponent<PlayerController>();
        Player.m_localPlayer = player;
        go.SetActive(true);
    }
}
