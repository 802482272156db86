// Stand-in for the game's own prefabs (what the game's scene lists in ZNetScene and ObjectDB): plain placeholders for the prefabs the mods name.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

// Host hook (not a game API): builds the catalog as assets, fresh for every game, and lists it in the scene.
public static class VanillaPrefabs
{
    /// <summary>
    /// The hammer's piece table gets only these pieces in this stub, whereas the game's hammer
    /// lists far more building pieces.
    /// </summary>
    private static readonly string[] BuildPieces =
    {
        "wood_floor", "wood_beam", "wood_pole", "wood_pole2", "wood_wall_half", "wood_wall_roof_a", "wood_roof", "wood_roof_45", "wood_stair",
        "wood_door", "stone_floor_2x2", "sign", "piece_chest_wood", "piece_workbench", "bed", "piece_bench01", "piece_bench_runed",
        "piece_blackwood_bench", "piece_blackwood_bench01", "piece_blackmarble_bench", "piece_groundtorch_wood", "hearth", "fire_pit",
        "piece_cartographytable", "iron_grate"
    };

    private sealed class Catalog
    {
        public readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        public readonly List<GameObject> Items = new List<GameObject>();
        public readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();
        public GameObject this[string name] => Prefabs[name];
        public ItemDrop Drop(string name) => Prefabs[name].GetComponent<ItemDrop>();
    }

    // Every prefab goes to ZNetScene; items also go to ObjectDB. Returns the prefabs by name.
    public static Dictionary<string, GameObject> Install(ZNetScene scene, ObjectDB db)
    {
        var c = new Catalog();
        AddItems(c);
        AddPieces(c);
        AddNature(c);
        AddCreatures(c);
        c.Prefabs["Player"] = Player(c);
        foreach (GameObject prefab in c.Prefabs.Values)
        {
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
        foreach (GameObject item in c.Items) if (!db.m_items.Contains(item)) db.m_items.Add(item);
        db.UpdateRegisters();
        return c.Prefabs;
    }

    private static GameObject Asset(Catalog c, string name, string layer)
    {
        var go = new GameObject(name);
        EngineLoop.MakeAsset(go);
        go.layer = LayerMask.NameToLayer(layer);
        c.Prefabs[name] = go;
        return go;
    }

    // Children are parented before they get components, so nothing under an asset wakes.
    private static GameObject Child(Transform parent, string name, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = position;
        go.layer = parent.gameObject.layer;
        return go;
    }

    /// <summary>
    /// Every material here is white with a blank 2x2 texture, where the game's materials carry
    /// their own textures.
    /// </summary>
    private static Material Mat(Catalog c, string name, string shader)
    {
        if (c.Materials.TryGetValue(name, out Material m)) return m;
        m = new Material(Shader.Find(shader)) { name = name };
        m.SetColor("_Color", Color.white);
        m.SetTexture("_MainTex", new Texture2D(2, 2) { name = name + "_d" });
        return c.Materials[name] = m;
    }

    // A box model with a matching collider (none for colliderless props).
    private static GameObject Model(Catalog c, Transform parent, string name, Vector3 center, Vector3 size, Material material, bool collider = true)
    {
        // Each model in this stub is a single cube primitive, whereas the game's prefabs carry
        // their own meshes.
        GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        BoxCollider col = box.GetComponent<BoxCollider>();
        if (!collider) UnityEngine.Object.DestroyImmediate(col);
        box.name = name;
        box.transform.SetParent(parent, false);
        box.layer = parent.gameObject.layer;
        box.transform.localPosition = center;
        box.transform.localScale = size;
        box.GetComponent<MeshRenderer>().sharedMaterial = material;
        return box;
    }

    private static ZNetView Net(GameObject go, bool persistent, ZDO.ObjectType type = ZDO.ObjectType.Default)
    {
        var view = go.AddComponent<ZNetView>();
        view.m_persistent = persistent;
        view.m_type = type;
        return view;
    }

    // ---- Items ----

    private static ItemDrop.ItemData.SharedData Item(Catalog c, string name, string token, ItemDrop.ItemData.ItemType type, int stack, float weight, string attach = null)
    {
        GameObject go = Asset(c, name, "item");
        Net(go, true);
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        var drop = go.AddComponent<ItemDrop>();
        var shared = drop.m_itemData.m_shared;
        shared.m_name = token; shared.m_description = token + "_description"; shared.m_itemType = type;
        // Each item gets a blank 2x2 sprite as its only icon, where the game's items show drawn
        // icons.
        shared.m_maxStackSize = stack; shared.m_weight = weight; shared.m_icons = new[] { Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f)) };
        Material look = Mat(c, attach == "attach_skin" ? "ArmorMaterial" : "ItemMaterial", attach == "attach_skin" ? "Custom/Creature" : "Custom/Item");
        if (attach == "attach_skin")
        {
            GameObject skin = Child(go.transform, "attach_skin", Vector3.zero);
            var renderer = skin.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMaterial = new Material(look) { name = name + "_mat" };
            renderer.sharedMesh = Box(new Vector3(0.5f, 0.6f, 0.2f), new Vector3(0f, 1.3f, -0.15f));
        }
        Model(c, attach != null && attach != "attach_skin" ? Child(go.transform, attach, Vector3.zero).transform : go.transform, "model", Vector3.zero, new Vector3(0.2f, 0.2f, 0.2f), look, false);
        c.Items.Add(go);
        return shared;
    }

    /// <summary>
    /// Only these few items are made and listed in ObjectDB here, whereas the game's ObjectDB holds
    /// its full list of items.
    /// </summary>
    private static void AddItems(Catalog c)
    {
        const ItemDrop.ItemData.ItemType material = ItemDrop.ItemData.ItemType.Material;
        foreach (var (name, token) in new[]
        {
            ("Wood", "$item_wood"), ("Stone", "$item_stone"), ("Coal", "$item_coal"), ("FineWood", "$item_finewood"), ("RoundLog", "$item_roundlog"),
            ("BoneFragments", "$item_bonefragments"), ("Bronze", "$item_bronze"), ("Copper", "$item_copper"), ("Tin", "$item_tin"), ("CopperOre", "$item_copperore"),
            ("TinOre", "$item_tinore"), ("Flint", "$item_flint"), ("LeatherScraps", "$item_leatherscraps"), ("DeerHide", "$item_deerhide"), ("TrollHide", "$item_trollhide"),
            ("Resin", "$item_resin"), ("Feathers", "$item_feathers"), ("GreydwarfEye", "$item_greydwarfeye"), ("BeechSeeds", "$item_beechseeds"),
            ("BirchSeeds", "$item_birchseeds"), ("PineCone", "$item_pinecone"), ("FirCone", "$item_fircone"), ("Acorn", "$item_oakseeds")
        })
            Item(c, name, token, material, 50, name is "Stone" or "Bronze" or "Copper" or "Tin" or "CopperOre" or "TinOre" ? 2f : 0.5f);
        ItemDrop.ItemData.SharedData coins = Item(c, "Coins", "$item_coins", material, 999, 0.01f);
        coins.m_value = 1;
        foreach (var (name, token, food) in new[] { ("Raspberry", "$item_raspberries", 7f), ("Blueberries", "$item_blueberries", 8f), ("Mushroom", "$item_mushroomcommon", 15f) })
        {
            ItemDrop.ItemData.SharedData berry = Item(c, name, token, ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f);
            berry.m_food = food; berry.m_foodStamina = food * 2f; berry.m_foodBurnTime = 600f;
        }
        ItemDrop.ItemData.SharedData axe = Tool(c, "AxeFlint", "$item_axe_flint", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes, 2f);
        axe.m_damages.m_slash = 12f; axe.m_damages.m_chop = 20f; axe.m_toolTier = 1; axe.m_attack.m_attackAnimation = "swing_axe"; axe.m_attack.m_attackRange = 1.9f;
        ItemDrop.ItemData.SharedData club = Tool(c, "Club", "$item_club", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Clubs, 2f);
        club.m_damages.m_blunt = 12f; club.m_attack.m_attackAnimation = "swing_longsword";
        ItemDrop.ItemData.SharedData pick = Tool(c, "PickaxeAntler", "$item_pickaxe_antler", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Pickaxes, 2f);
        pick.m_damages.m_pierce = 5f; pick.m_damages.m_pickaxe = 20f; pick.m_toolTier = 1; pick.m_attack.m_attackAnimation = "swing_pickaxe";
        ItemDrop.ItemData.SharedData torch = Tool(c, "Torch", "$item_torch", ItemDrop.ItemData.ItemType.Torch, Skills.SkillType.Clubs, 1f);
        torch.m_damages.m_blunt = 2f; torch.m_damages.m_fire = 4f; torch.m_useDurability = true; torch.m_maxDurability = 200f; torch.m_attack.m_attackAnimation = "swing_torch";
        foreach (var (name, token) in new[] { ("Hammer", "$item_hammer"), ("Hoe", "$item_hoe"), ("Cultivator", "$item_cultivator") })
        {
            ItemDrop.ItemData.SharedData tool = Tool(c, name, token, ItemDrop.ItemData.ItemType.Tool, Skills.SkillType.None, 2f);
            var table = new GameObject("_" + name + "PieceTable");
            EngineLoop.MakeAsset(table);
            tool.m_buildPieces = table.AddComponent<PieceTable>();
        }
        foreach (var (name, token) in new[] { ("CapeLinen", "$item_cape_linen"), ("CapeDeerHide", "$item_cape_deerhide"), ("CapeTrollHide", "$item_cape_trollhide") })
        {
            ItemDrop.ItemData.SharedData cape = Item(c, name, token, ItemDrop.ItemData.ItemType.Shoulder, 1, 4f, "attach_skin");
            cape.m_armor = 1f; cape.m_useDurability = true; cape.m_maxDurability = 1000f;
        }
        foreach (var (name, type) in new[] { ("ArmorLeatherChest", ItemDrop.ItemData.ItemType.Chest), ("ArmorLeatherLegs", ItemDrop.ItemData.ItemType.Legs) })
            Item(c, name, "$item_" + name.ToLowerInvariant(), type, 1, 5f, "attach_skin").m_armor = 2f;
        Item(c, "HelmetLeather", "$item_helmet_leather", ItemDrop.ItemData.ItemType.Helmet, 1, 1f, "attach").m_armor = 2f;
        foreach (string name in new[] { "Hair1", "Beard1" })
            Item(c, name, "$customization_" + name.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Customization, 1, 0f, "attach");
    }

    private static ItemDrop.ItemData.SharedData Tool(Catalog c, string name, string token, ItemDrop.ItemData.ItemType type, Skills.SkillType skill, float weight)
    {
        ItemDrop.ItemData.SharedData shared = Item(c, name, token, type, 1, weight, "attach");
        shared.m_skillType = skill; shared.m_useDurability = true; shared.m_maxDurability = 100f;
        return shared;
    }

    // ---- Building pieces ----

    private static Piece.Requirement[] Cost(Catalog c, params (string item, int amount)[] parts) =>
        parts.Select(p => new Piece.Requirement { m_resItem = c.Drop(p.item), m_amount = p.amount, m_recover = true }).ToArray();

    private static Piece Build(Catalog c, string name, string token, Vector3 size, float health, WearNTear.MaterialType type, params (string item, int amount)[] cost)
    {
        GameObject go = Asset(c, name, "piece");
        Net(go, true);
        var piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_resources = Cost(c, cost);
        bool stone = type == WearNTear.MaterialType.Stone;
        var wear = go.AddComponent<WearNTear>();
        wear.m_materialType = type;
        wear.m_health = health;
        GameObject model = Model(c, go.transform, "New", new Vector3(0f, size.y / 2f, 0f), size, Mat(c, stone ? "stone" : name == "piece_chest_wood" ? "woodchest" : name == "sign" ? "sign" : "wood", "Custom/Piece"));
        wear.m_new = model;
        return piece;
    }

    private static void AddPieces(Catalog c)
    {
        const WearNTear.MaterialType wood = WearNTear.MaterialType.Wood;
        Piece bench = Build(c, "piece_workbench", "$piece_workbench", new Vector3(2f, 1f, 1f), 1000f, wood, ("Wood", 10));
        var workbench = bench.gameObject.AddComponent<CraftingStation>();
        workbench.m_name = "$piece_workbench"; workbench.m_rangeBuild = 20f; workbench.m_craftRequireFire = false;
        bench.m_category = Piece.PieceCategory.Crafting;
        Piece At(Piece p) { p.m_craftingStation = workbench; return p; }
        At(Build(c, "wood_floor", "$piece_woodfloor", new Vector3(2f, 0.1f, 2f), 400f, wood, ("Wood", 2)));
        At(Build(c, "wood_beam", "$piece_woodbeam", new Vector3(2f, 0.25f, 0.25f), 400f, wood, ("Wood", 2)));
        At(Build(c, "wood_pole", "$piece_woodpole", new Vector3(0.25f, 1f, 0.25f), 400f, wood, ("Wood", 1)));
        At(Build(c, "wood_pole2", "$piece_woodpole2", new Vector3(0.25f, 2f, 0.25f), 400f, wood, ("Wood", 2)));
        At(Build(c, "wood_wall_half", "$piece_woodwallhalf", new Vector3(2f, 1f, 0.2f), 400f, wood, ("Wood", 1)));
        At(Build(c, "wood_wall_roof_a", "$piece_woodwallroof", new Vector3(2f, 1f, 0.2f), 400f, wood, ("Wood", 2)));
        At(Build(c, "wood_roof", "$piece_woodroof", new Vector3(2f, 0.2f, 2f), 400f, wood, ("Wood", 2)));
        At(Build(c, "wood_roof_45", "$piece_woodroof45", new Vector3(2f, 0.2f, 2f), 400f, wood, ("Wood", 2)));
        At(Build(c, "wood_stair", "$piece_woodstair", new Vector3(1f, 2f, 2f), 400f, wood, ("Wood", 2)));
        At(Build(c, "stone_floor_2x2", "$piece_stonefloor2x2", new Vector3(2f, 0.5f, 2f), 1500f, WearNTear.MaterialType.Stone, ("Stone", 6)));
        Piece door = At(Build(c, "wood_door", "$piece_wooddoor", new Vector3(1.5f, 2f, 0.2f), 400f, wood, ("Wood", 4)));
        door.gameObject.AddComponent<Door>().m_name = "$piece_wooddoor";
        At(Build(c, "iron_grate", "$piece_irongrate", new Vector3(2f, 2f, 0.1f), 1000f, WearNTear.MaterialType.Iron, ("Bronze", 2)));
        var mapTable = At(Build(c, "piece_cartographytable", "$piece_cartographytable", new Vector3(2f, 1f, 1f), 400f, wood, ("Wood", 10))).gameObject.AddComponent<MapTable>();
        mapTable.m_readSwitch = Child(mapTable.transform, "ReadMap", new Vector3(-0.5f, 1f, 0f)).AddComponent<Switch>();
        mapTable.m_writeSwitch = Child(mapTable.transform, "WriteMap", new Vector3(0.5f, 1f, 0f)).AddComponent<Switch>();
        Piece sign = At(Build(c, "sign", "$piece_sign", new Vector3(1f, 0.5f, 0.1f), 100f, wood, ("FineWood", 1), ("Coal", 1)));
        var text = Child(sign.transform, "Text", new Vector3(0f, 0.25f, 0.06f)).AddComponent<TextMeshPro>();
        var signComponent = sign.gameObject.AddComponent<Sign>();
        signComponent.m_name = "$piece_sign"; signComponent.m_textWidget = text;
        Piece chest = At(Build(c, "piece_chest_wood", "$piece_chestwood", new Vector3(1.5f, 0.8f, 0.8f), 400f, wood, ("Wood", 10)));
        var container = chest.gameObject.AddComponent<Container>();
        container.m_name = "$piece_chestwood"; container.m_width = 5; container.m_height = 2;
        chest.m_category = Piece.PieceCategory.Furniture;
        Piece bed = At(Build(c, "bed", "$piece_bed", new Vector3(1f, 0.5f, 2.2f), 400f, wood, ("Wood", 8)));
        bed.m_comfort = 1; bed.m_comfortGroup = Piece.ComfortGroup.Bed; bed.m_category = Piece.PieceCategory.Furniture;
        bed.gameObject.AddComponent<Bed>().m_spawnPoint = Child(bed.transform, "spawn", new Vector3(0f, 0.6f, 0f)).transform;
        Child(bed.transform, "attach_bed", new Vector3(0f, 0.5f, 0f));
        foreach (string name in new[] { "piece_bench01", "piece_bench_runed", "piece_blackwood_bench", "piece_blackwood_bench01", "piece_blackmarble_bench" })
        {
            Piece seat = At(Build(c, name, "$" + name, new Vector3(2f, 0.5f, 0.6f), 400f, name.Contains("marble") ? WearNTear.MaterialType.Marble : wood, ("Wood", 4)));
            seat.m_comfort = 1; seat.m_comfortGroup = Piece.ComfortGroup.Chair; seat.m_category = Piece.PieceCategory.Furniture;
            Child(seat.transform, "attach_chair", new Vector3(0f, 0.5f, 0f));
        }
        foreach (var (name, fuel, max, size) in new[] { ("piece_groundtorch_wood", "Resin", 4f, new Vector3(0.2f, 1.5f, 0.2f)), ("hearth", "Wood", 20f, new Vector3(3f, 0.5f, 3f)), ("fire_pit", "Wood", 10f, new Vector3(1.5f, 0.3f, 1.5f)) })
        {
            Piece fire = Build(c, name, "$" + name, size, 400f, WearNTear.MaterialType.Stone, (fuel, 2), ("Stone", 2));
            if (name != "fire_pit") At(fire);
            fire.m_comfortGroup = Piece.ComfortGroup.Fire;
            var place = fire.gameObject.AddComponent<Fireplace>();
            place.m_name = "$" + name; place.m_fuelItem = c.Drop(fuel); place.m_maxFuel = max; place.m_startFuel = max / 2f;
            place.m_enabledObject = Child(fire.transform, "_enabled", new Vector3(0f, size.y, 0f));
            // A burning fire warms what lies within the 10 m the campaign counts as "near a fire".
            var heat = place.m_enabledObject.AddComponent<EffectArea>(); heat.m_type = EffectArea.Type.Heat; heat.m_radius = 10f;
            if (fuel == "Wood") place.m_smokeSpawner = Child(fire.transform, "SmokeSpawner", new Vector3(0f, size.y + 0.6f, 0f)).AddComponent<SmokeSpawner>();
        }
        PieceTable hammer = c.Drop("Hammer").m_itemData.m_shared.m_buildPieces;
        foreach (string name in BuildPieces) hammer.m_pieces.Add(c[name]);
    }

    // ---- Trees and saplings ----

    private static DropTable Drops(Catalog c, string item, int min, int max, float chance = 1f) =>
        new DropTable { m_drops = { new DropTable.DropData { m_item = c[item], m_stackMin = min, m_stackMax = max, m_weight = 1f } }, m_dropChance = chance };

    private static void AddNature(Catalog c)
    {
        Material bark = Mat(c, "beech_bark", "Custom/Vegetation");
        GameObject half = Asset(c, "beech_log_half", "static_solid");
        Net(half, true);
        var halfLog = half.AddComponent<TreeLog>();
        halfLog.m_dropWhenDestroyed = Drops(c, "Wood", 10, 10); // a half log gives ten Wood
        Model(c, half.transform, "log", Vector3.zero, new Vector3(0.5f, 0.5f, 4f), bark);
        GameObject whole = Asset(c, "beech_log", "static_solid");
        Net(whole, true);
        var log = whole.AddComponent<TreeLog>();
        log.m_subLogPrefab = half;
        log.m_subLogPoints = new[] { Child(whole.transform, "half1", new Vector3(0f, 0f, -2f)).transform, Child(whole.transform, "half2", new Vector3(0f, 0f, 2f)).transform };
        Model(c, whole.transform, "log", Vector3.zero, new Vector3(0.5f, 0.5f, 8f), bark);
        GameObject stub = Asset(c, "Beech_Stub", "static_solid");
        Net(stub, true);
        var stubPart = stub.AddComponent<Destructible>();
        stubPart.m_destructibleType = DestructibleType.Tree; stubPart.m_health = 40f;
        stub.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = Drops(c, "Wood", 1, 2);
        Model(c, stub.transform, "stub", new Vector3(0f, 0.3f, 0f), new Vector3(0.6f, 0.6f, 0.6f), bark);
        GameObject beech = Asset(c, "Beech1", "static_solid");
        Net(beech, true);
        var tree = beech.AddComponent<TreeBase>();
        tree.m_health = 40f; tree.m_logPrefab = whole; tree.m_stubPrefab = stub;
        tree.m_dropWhenDestroyed = Drops(c, "BeechSeeds", 1, 1, 0.5f);
        tree.m_trunk = Model(c, beech.transform, "trunk", new Vector3(0f, 5f, 0f), new Vector3(0.6f, 10f, 0.6f), bark);
        tree.m_logSpawnPoint = Child(beech.transform, "logspawn", new Vector3(0f, 5f, 0f)).transform;
        foreach (string name in new[] { "Beech_small1", "Beech_small2" })
        {
            GameObject small = Asset(c, name, "static_solid");
            Net(small, true);
            var part = small.AddComponent<Destructible>();
            part.m_destructibleType = DestructibleType.Tree; part.m_health = 20f;
            small.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = Drops(c, "Wood", 2, 3);
            Model(c, small.transform, "trunk", new Vector3(0f, 1.5f, 0f), new Vector3(0.3f, 3f, 0.3f), bark);
        }
        PieceTable cultivator = c.Drop("Cultivator").m_itemData.m_shared.m_buildPieces;
        foreach (var (name, seed, grown) in new[] { ("Beech_Sapling", "BeechSeeds", beech), ("Birch_Sapling", "BirchSeeds", null), ("PineTree_Sapling", "PineCone", null), ("FirTree_Sapling", "FirCone", null), ("Oak_Sapling", "Acorn", null) })
        {
            GameObject go = Asset(c, name, "piece_nonsolid");
            Net(go, true);
            var piece = go.AddComponent<Piece>();
            piece.m_name = "$piece_sapling_" + seed.ToLowerInvariant(); piece.m_resources = Cost(c, (seed, 1)); piece.m_groundOnly = true;
            var plant = go.AddComponent<Plant>();
            plant.m_name = piece.m_name; plant.m_growTime = 3000f; plant.m_growTimeMax = 5000f;
            // Only the beech sapling grows into a tree in this stub; the birch, pine, fir and oak
            // saplings get an empty list and grow into nothing, unlike the game, where each
            // sapling grows into its own tree.
            plant.m_grownPrefabs = grown != null ? new[] { grown } : new GameObject[0];
            Model(c, go.transform, "sapling", new Vector3(0f, 0.3f, 0f), new Vector3(0.1f, 0.6f, 0.1f), bark, false);
            cultivator.m_pieces.Add(go);
        }
    }

    // ---- Creatures ----

    private static void AddCreatures(Catalog c)
    {
        foreach (var (name, token, health, drop) in new[] { ("Greyling", "$enemy_greyling", 20f, "Resin"), ("Greydwarf", "$enemy_greydwarf", 40f, "GreydwarfEye"), ("Neck", "$enemy_neck", 5f, "Feathers") })
        {
            GameObject go = Asset(c, name, "character");
            Net(go, true);
            go.AddComponent<ZSyncTransform>();
            var body = go.AddComponent<CapsuleCollider>();
            body.center = new Vector3(0f, 0.6f, 0f); body.height = 1.2f; body.radius = 0.4f;
            var monster = go.AddComponent<Humanoid>();
            monster.m_name = token; monster.m_faction = Character.Faction.ForestMonsters; monster.m_health = health;
            monster.m_eye = Child(go.transform, "EyePos", new Vector3(0f, 1f, 0f)).transform;
            var ai = go.AddComponent<MonsterAI>();
            ai.m_viewRange = 20f; ai.m_hearRange = 20f; ai.m_enableHuntPlayer = false;
            go.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = c[drop], m_amountMin = 1, m_amountMax = 1, m_chance = 0.5f });
            Model(c, go.transform, "body", new Vector3(0f, 0.6f, 0f), new Vector3(0.6f, 1.2f, 0.5f), Mat(c, name.ToLowerInvariant() + "_mat", "Custom/Creature"), false);
        }
    }

    // ---- The player: a humanoid skeleton under Visual, a skinned body and the equipment sockets ----

    private static readonly (string name, string parent, float x, float y, float z, HumanBodyBones? human)[] Skeleton =
    {
        ("Hips", null, 0f, 1f, 0f, HumanBodyBones.Hips), ("Spine", "Hips", 0f, 0.1f, 0f, HumanBodyBones.Spine), ("Spine1", "Spine", 0f, 0.15f, 0f, HumanBodyBones.Chest),
        ("Spine2", "Spine1", 0f, 0.15f, 0f, HumanBodyBones.UpperChest), ("Neck", "Spine2", 0f, 0.15f, 0f, HumanBodyBones.Neck), ("Head", "Neck", 0f, 0.1f, 0f, HumanBodyBones.Head),
        ("LeftShoulder", "Spine2", -0.08f, 0.1f, 0f, HumanBodyBones.LeftShoulder), ("LeftArm", "LeftShoulder", -0.12f, 0f, 0f, HumanBodyBones.LeftUpperArm),
        ("LeftForeArm", "LeftArm", -0.28f, 0f, 0f, HumanBodyBones.LeftLowerArm), ("LeftHand", "LeftForeArm", -0.25f, 0f, 0f, HumanBodyBones.LeftHand),
        ("RightShoulder", "Spine2", 0.08f, 0.1f, 0f, HumanBodyBones.RightShoulder), ("RightArm", "RightShoulder", 0.12f, 0f, 0f, HumanBodyBones.RightUpperArm),
        ("RightForeArm", "RightArm", 0.28f, 0f, 0f, HumanBodyBones.RightLowerArm), ("RightHand", "RightForeArm", 0.25f, 0f, 0f, HumanBodyBones.RightHand),
        ("LeftUpLeg", "Hips", -0.1f, -0.05f, 0f, HumanBodyBones.LeftUpperLeg), ("LeftLeg", "LeftUpLeg", 0f, -0.45f, 0.01f, HumanBodyBones.LeftLowerLeg),
        ("LeftFoot", "LeftLeg", 0f, -0.42f, -0.01f, HumanBodyBones.LeftFoot), ("LeftToeBase", "LeftFoot", 0f, -0.06f, 0.12f, HumanBodyBones.LeftToes),
        ("RightUpLeg", "Hips", 0.1f, -0.05f, 0f, HumanBodyBones.RightUpperLeg), ("RightLeg", "RightUpLeg", 0f, -0.45f, 0.01f, HumanBodyBones.RightLowerLeg),
        ("RightFoot", "RightLeg", 0f, -0.42f, -0.01f, HumanBodyBones.RightFoot), ("RightToeBase", "RightFoot", 0f, -0.06f, 0.12f, HumanBodyBones.RightToes),
        // The knees bend a little forward; the jaw and three joints per finger make the game's 53 skinned bones.
        ("Jaw", "Head", 0f, -0.05f, 0.05f, HumanBodyBones.Jaw),
        ("LeftThumb1", "LeftHand", -0.03f, 0f, 0.04f, null), ("LeftThumb2", "LeftThumb1", -0.03f, 0f, 0.02f, null), ("LeftThumb3", "LeftThumb2", -0.025f, 0f, 0f, null),
        ("LeftIndex1", "LeftHand", -0.09f, 0f, 0.03f, null), ("LeftIndex2", "LeftIndex1", -0.04f, 0f, 0f, null), ("LeftIndex3", "LeftIndex2", -0.03f, 0f, 0f, null),
        ("LeftMiddle1", "LeftHand", -0.09f, 0f, 0.01f, null), ("LeftMiddle2", "LeftMiddle1", -0.045f, 0f, 0f, null), ("LeftMiddle3", "LeftMiddle2", -0.03f, 0f, 0f, null),
        ("LeftRing1", "LeftHand", -0.085f, 0f, -0.01f, null), ("LeftRing2", "LeftRing1", -0.04f, 0f, 0f, null), ("LeftRing3", "LeftRing2", -0.03f, 0f, 0f, null),
        ("LeftPinky1", "LeftHand", -0.08f, 0f, -0.03f, null), ("LeftPinky2", "LeftPinky1", -0.03f, 0f, 0f, null), ("LeftPinky3", "LeftPinky2", -0.02f, 0f, 0f, null),
        ("RightThumb1", "RightHand", 0.03f, 0f, 0.04f, null), ("RightThumb2", "RightThumb1", 0.03f, 0f, 0.02f, null), ("RightThumb3", "RightThumb2", 0.025f, 0f, 0f, null),
        ("RightIndex1", "RightHand", 0.09f, 0f, 0.03f, null), ("RightIndex2", "RightIndex1", 0.04f, 0f, 0f, null), ("RightIndex3", "RightIndex2", 0.03f, 0f, 0f, null),
        ("RightMiddle1", "RightHand", 0.09f, 0f, 0.01f, null), ("RightMiddle2", "RightMiddle1", 0.045f, 0f, 0f, null), ("RightMiddle3", "RightMiddle2", 0.03f, 0f, 0f, null),
        ("RightRing1", "RightHand", 0.085f, 0f, -0.01f, null), ("RightRing2", "RightRing1", 0.04f, 0f, 0f, null), ("RightRing3", "RightRing2", 0.03f, 0f, 0f, null),
        ("RightPinky1", "RightHand", 0.08f, 0f, -0.03f, null), ("RightPinky2", "RightPinky1", 0.03f, 0f, 0f, null), ("RightPinky3", "RightPinky2", 0.02f, 0f, 0f, null),
    };

    private static readonly (string name, string bone, float x, float y, float z)[] Sockets =
    {
        ("LeftHand_Attach", "LeftHand", -0.08f, 0f, 0f), ("RightHand_Attach", "RightHand", 0.08f, 0f, 0f), ("Helmet_attach", "Head", 0f, 0.1f, 0f),
        ("BackShield_attach", "Spine2", 0f, 0f, -0.2f), ("BackOneHanded_attach", "Spine2", 0.1f, 0f, -0.2f), ("BackTwohanded_attach", "Spine2", -0.1f, 0f, -0.2f),
        ("BackBow_attach", "Spine2", 0f, 0.05f, -0.22f), ("BackTool_attach", "Spine1", 0f, 0f, -0.2f), ("BackAtgeir_attach", "Spine2", 0.05f, 0.05f, -0.22f),
    };

    private static GameObject Player(Catalog c)
    {
        GameObject go = Asset(c, "Player", "character");
        Net(go, false);
        go.AddComponent<ZSyncTransform>();
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f); capsule.height = 1.8f; capsule.radius = 0.4f;
        go.AddComponent<Rigidbody>();
        var player = go.AddComponent<Player>();
        player.m_name = "Human";
        player.m_eye = Child(go.transform, "EyePos", new Vector3(0f, 1.6f, 0f)).transform;
        player.m_buildPieces = c.Drop("Hammer").m_itemData.m_shared.m_buildPieces;
        GameObject visual = Child(go.transform, "Visual", Vector3.zero);
        var animator = visual.AddComponent<Animator>();
        animator.avatar = new Avatar { name = "PlayerAvatar", isHuman = true };
        animator.runtimeAnimatorController = PlayerAnimations.Controller;
        animator.currentClips.Add(new AnimatorClipInfo(PlayerAnimations.Controller.animationClips[0], 1f));
        Transform armature = Child(visual.transform, "Armature", Vector3.zero).transform;
        var bones = new Dictionary<string, Transform>();
        foreach (var b in Skeleton)
        {
            Transform bone = Child(b.parent == null ? armature : bones[b.parent], b.name, new Vector3(b.x, b.y, b.z)).transform;
            bones[b.name] = bone;
            if (b.human.HasValue) animator.SetBoneTransform(b.human.Value, bone);
        }
        foreach (var s in Sockets) bones[s.name] = Child(bones[s.bone], s.name, new Vector3(s.x, s.y, s.z)).transform;
        GameObject bodyGo = Child(visual.transform, "body", Vector3.zero);
        var body = bodyGo.AddComponent<SkinnedMeshRenderer>();
        Transform[] skin = Skeleton.Select(b => bones[b.name]).ToArray();
        body.bones = skin; body.rootBone = bones["Hips"];
        Mesh male = Body(skin, bodyGo.transform, 1f, "body_male"), female = Body(skin, bodyGo.transform, 0.9f, "bodyfem");
        Material skinMat = Mat(c, "PlayerMaterial", "Custom/Player");
        // The player shader's armour slots painted onto the skin, and its skin tone.
        foreach (string slot in new[] { "_ChestTex", "_ChestBumpMap", "_ChestMetal", "_LegsTex", "_LegsBumpMap", "_LegsMetal" }) skinMat.SetTexture(slot, null);
        skinMat.SetColor("_SkinColor", Color.white);
        body.sharedMesh = male; body.sharedMaterial = new Material(skinMat) { name = "PlayerMaterial" };
        var equipment = go.AddComponent<VisEquipment>();
        equipment.m_isPlayer = true; equipment.m_bodyModel = body;
        equipment.m_models = new[] { new VisEquipment.PlayerModel { m_mesh = male, m_baseMaterial = Mat(c, "PlayerMale", "Custom/Player") }, new VisEquipment.PlayerModel { m_mesh = female, m_baseMaterial = Mat(c, "PlayerFemale", "Custom/Player") } };
        equipment.m_leftHand = bones["LeftHand_Attach"]; equipment.m_rightHand = bones["RightHand_Attach"]; equipment.m_helmet = bones["Helmet_attach"];
        equipment.m_backShield = bones["BackShield_attach"]; equipment.m_backMelee = bones["BackOneHanded_attach"]; equipment.m_backTwohandedMelee = bones["BackTwohanded_attach"];
        equipment.m_backBow = bones["BackBow_attach"]; equipment.m_backTool = bones["BackTool_attach"]; equipment.m_backAtgeir = bones["BackAtgeir_attach"];
        return go;
    }

    // One box per bone, fully weighted to it, in the body's space; bind poses match the rest pose.
    private static Mesh Body(Transform[] bones, Transform body, float scale, string name)
    {
        var vertices = new List<Vector3>(); var weights = new List<BoneWeight>(); var triangles = new List<int>();
        Matrix4x4 toBody = body.worldToLocalMatrix;
        // The player's male and female bodies are built here from one box per bone, whereas the
        // game's player uses modelled body meshes.
        for (int i = 0; i < bones.Length; i++)
        {
            string n = bones[i].name;
            float half = (n.StartsWith("Spine") || n == "Hips" || n == "Head" ? 0.12f : char.IsDigit(n[^1]) ? 0.015f : 0.05f) * scale;
            Vector3 at = toBody.MultiplyPoint3x4(bones[i].position);
            AddBox(vertices, triangles, at, new Vector3(half, half, half));
            while (weights.Count < vertices.Count) weights.Add(new BoneWeight { boneIndex0 = i, weight0 = 1f });
        }
        // The eyes: a quad per side just in front of the head box, on the head bone, sharing no vertex with the skin.
        int head = Array.FindIndex(bones, b => b.name == "Head");
        Vector3 face = toBody.MultiplyPoint3x4(bones[head].position);
        foreach (float side in new[] { -1f, 1f })
        {
            int first = vertices.Count;
            foreach (var (x, y) in new[] { (0.03f, -0.009f), (0.045f, -0.009f), (0.03f, -0.004f), (0.045f, -0.004f) }) vertices.Add(face + new Vector3(side * x, y, 0.125f));
            triangles.AddRange(new[] { 0, 2, 1, 1, 2, 3 }.Select(k => first + k));
            while (weights.Count < vertices.Count) weights.Add(new BoneWeight { boneIndex0 = head, weight0 = 1f });
        }
        var mesh = new Mesh { name = name };
        mesh.vertices = vertices.ToArray(); mesh.triangles = triangles.ToArray(); mesh.boneWeights = weights.ToArray();
        mesh.uv = vertices.Select(v => new Vector2(v.x, v.y)).ToArray();
        mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * body.localToWorldMatrix).ToArray();
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return mesh;
    }

    private static Mesh Box(Vector3 size, Vector3 center)
    {
        var vertices = new List<Vector3>(); var triangles = new List<int>();
        AddBox(vertices, triangles, center, size / 2f);
        var mesh = new Mesh { vertices = vertices.ToArray(), triangles = triangles.ToArray() };
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return mesh;
    }

    private static readonly int[] BoxFaces = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };

    private static void AddBox(List<Vector3> vertices, List<int> triangles, Vector3 c, Vector3 e)
    {
        int first = vertices.Count;
        for (int k = 0; k < 8; k++) vertices.Add(c + new Vector3((k & 1) == 0 ? -e.x : e.x, (k & 2) == 0 ? -e.y : e.y, (k & 4) == 0 ? -e.z : e.z));
        foreach (int f in BoxFaces) triangles.Add(first + f);
    }
}
