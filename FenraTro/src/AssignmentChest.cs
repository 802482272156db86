/*
 * Registers two hammer chest pieces cloned from the wood chest, each carrying two inset rails with
 * three emblem slots apiece. The attached component polls the chest's network record every half
 * second and redraws the emblems when its stored mode or job string changes. Alt-use on such a
 * chest opens an external rule editor through reflection instead of the container, and the chosen
 * rule is written back to the record after claiming ownership. Two other patches add an assignment
 * line to the hover text and make the worker rule lookup read the chest's own record.
 */
namespace FenraTro;

using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>Crafted establishment-edition rails over wood-chest storage.</summary>
internal sealed class AssignmentChest : MonoBehaviour
{
    internal const string Id = "RB_AssignmentChest";
    private const string Title = "Settlement assignment chest";
    /// <summary>
    /// Types and methods from the NPC assembly are resolved once by name, at type initialisation.
    /// </summary>
    private static readonly Type Rules = AccessTools.TypeByName("ValheimNpc.ChestTags");
    private static readonly System.Reflection.MethodInfo OpenRules =
        AccessTools.Method(Rules, "OpenRules");
    private static readonly System.Reflection.MethodInfo Describe =
        AccessTools.Method(Rules, "Describe");
    private static readonly System.Reflection.MethodInfo RuleIcons =
        AccessTools.Method(AccessTools.TypeByName("ValheimNpc.ChestSigns"), "RuleIcons");
    private static readonly System.Reflection.MethodInfo ForgetLabels =
        AccessTools.Method(typeof(ValheimNpc.VikingNpc), "ForgetChestLabels");
    /// <summary>
    /// Record keys are stable string hashes, so every client reads the same fields.
    /// </summary>
    private static readonly int Mode =
        StringExtensionMethods.GetStableHashCode("vnpc_tag_mode");
    private static readonly int Jobs =
        StringExtensionMethods.GetStableHashCode("vnpc_tag_jobs");
    /// <summary>
    /// Bound delegate to Container's non-public CheckAccess, called with the player's id.
    /// </summary>
    private static readonly Func<Container, long, bool> Access =
        AccessTools.MethodDelegate<Func<Container, long, bool>>(
            AccessTools.Method(typeof(Container), "CheckAccess"));
    private ZNetView view;
    private Container storage;
    private SpriteRenderer[] emblems;
    /// <summary>
    /// The -1 mode and null job string never match a stored record, whose defaults are 0 and "".
    /// The first poll therefore always draws.
    /// </summary>
    private int drawnMode = -1;
    private string drawnJobs;
    /// <summary>
    /// Unscaled time of the next allowed poll.
    /// </summary>
    private float refreshAt;

    internal static void Register()
    {
        // Nothing is registered when the version check fails.
        if (!Plugin.VersionsValid) return;
        Register(Id, Title,
            "Set the worker assignments on the inset rails. Open normally to store items.");
        Register("RB_CommunalReserveChest", "Communal reserve chest",
            "Supplies for Boughhaven. Nearby reserve chests count toward the Town "
            + "notebook's operating stores.");
    }

    private static void Register(string id, string title, string description)
    {
        // An id that is already registered is left alone, so repeated calls add no duplicates.
        if (global::Jotunn.Managers.PieceManager.Instance.GetPiece(id) != null) return;
        const string workbench = "piece_workbench";
        // Both ids get the same build cost: 12 Wood and 1 Resin, built at the workbench.
        var piece = new global::Jotunn.Entities.CustomPiece(id, "piece_chest_wood",
            new global::Jotunn.Configs.PieceConfig
        {
            Name = title, Description = description, PieceTable = "Hammer",
            Category = "Furniture", CraftingStation = workbench,
            Requirements = new[]
            {
                new global::Jotunn.Configs.RequirementConfig("Wood", 12, 0, true),
                new global::Jotunn.Configs.RequirementConfig("Resin", 1, 0, true)
            }
        });
        var prefab = piece.PiecePrefab;
        prefab.GetComponent<Container>().m_name = title;
        var beam = global::Jotunn.Managers.PrefabManager.Instance.GetPrefab("wood_beam");
        // Uses the first wood_beam material whose name lacks "snow"; First throws if none
        // qualifies.
        var wood = beam.GetComponentsInChildren<MeshRenderer>(true)
            .First(r => r.sharedMaterial && !r.sharedMaterial.name.Contains("snow"))
            .sharedMaterial;
        // A low inset console, deliberately distinct from chest lids and tags.
        foreach (var side in new[] { -1f, 1f })
        {
            var rail = new GameObject("Inlaid assignment rail");
            rail.transform.SetParent(prefab.transform, false);
            // Rails sit 0.4 m up, 0.378 m to either side on local z. The negative side is turned
            // 180° so both face outward.
            rail.transform.localPosition = new Vector3(0f, 0.4f, side * 0.378f);
            rail.transform.localRotation = Quaternion.Euler(0f, side < 0f ? 180f : 0f, 0f);
            Panel(rail.transform, "Rail", Vector3.zero, new Vector3(1.42f, 0.38f, 0.055f),
                wood, dark: false);
            // Three slots at x = -0.42, 0 and 0.42.
            for (var slot = 0; slot < 3; slot++)
            {
                var x = (slot - 1f) * 0.42f;
                Panel(rail.transform, "Recess", new Vector3(x, 0f, 0.029f),
                    new Vector3(0.34f, 0.3f, 0.016f), wood, dark: true);
                var icon = new GameObject("Assignment emblem");
                icon.transform.SetParent(rail.transform, false);
                // 0.044 puts the emblem just in front of its recess face, at 0.029 + 0.016 / 2 =
                // 0.037.
                icon.transform.localPosition = new Vector3(x, 0f, 0.044f);
                icon.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                // Left without a sprite; Update finds these renderers by the name "Assignment
                // emblem" and fills them.
                icon.AddComponent<SpriteRenderer>();
            }
        }
        prefab.AddComponent<AssignmentChest>();
        global::Jotunn.Managers.PieceManager.Instance.AddPiece(piece);
    }

    private static void Panel(Transform parent, string name, Vector3 pos,
        Vector3 size, Material wood, bool dark = false)
    {
        var surface = GameObject.CreatePrimitive(PrimitiveType.Cube);
        surface.name = name;
        // Destroyed immediately so the panel carries no collider.
        UnityEngine.Object.DestroyImmediate(surface.GetComponent<Collider>());
        surface.transform.SetParent(parent, false);
        surface.transform.localPosition = pos;
        surface.transform.localScale = size;
        var renderer = surface.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = wood;
        // Dark recesses keep the shared material and are tinted through a property block, so the
        // material itself is not changed.
        if (!dark) return;
        var shade = new MaterialPropertyBlock();
        shade.SetColor("_Color", new Color(0.31f, 0.24f, 0.17f));
        renderer.SetPropertyBlock(shade);
    }

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        storage = GetComponent<Container>();
    }

    /// <summary>
    /// Null when the view is missing or not valid. Callers treat that as "no record".
    /// </summary>
    private ZDO Record => view && view.IsValid() ? view.GetZDO() : null;

    private void Update()
    {
        // Runs at most every 0.5 s of unscaled time, and only once a record exists.
        if (Time.unscaledTime < refreshAt || Record == null) return;
        refreshAt = Time.unscaledTime + 0.5f;
        var record = Record;
        var mode = record.GetInt(Mode, 0);
        var jobs = record.GetString(Jobs, "");
        if (mode == drawnMode && jobs == drawnJobs) return;
        // The icon list comes from the NPC assembly's sign helper, given the record and the wood
        // chest prefab name.
        var icons = (System.Collections.Generic.List<Sprite>)RuleIcons.Invoke(null,
            new object[] { record, "piece_chest_wood" });
        // Cached on first draw. The six emblems map onto three icons through i % 3, so both rails
        // show the same set.
        emblems ??= GetComponentsInChildren<SpriteRenderer>(true)
            .Where(e => e.name == "Assignment emblem").ToArray();
        for (var i = 0; i < emblems.Length; i++)
        {
            var entry = emblems[i];
            var slot = i % 3;
            // Slots with no matching icon are cleared.
            var sprite = slot < icons.Count ? icons[slot] : null;
            entry.sprite = sprite;
            if (sprite)
            {
                // A 0.26 m emblem is sized by its largest source axis.
                var extent = Mathf.Max(sprite.bounds.size.x, sprite.bounds.size.y);
                // Example: a sprite 0.52 × 0.4 gives extent 0.52 and scale 0.5, so it draws 0.26
                // across. The 0.001 floor avoids dividing by zero.
                entry.transform.localScale = Vector3.one * (0.26f / Mathf.Max(extent, 0.001f));
            }
        }
        drawnMode = mode;
        drawnJobs = jobs;
    }

    /// <summary>
    /// Editing needs all of these: the local player within 5 m, the container not in use, container
    /// access for that player, and ward access at the chest.
    /// </summary>
    private bool MayEdit(Player player) =>
        Record != null && player && player == Player.m_localPlayer &&
        Vector3.Distance(player.transform.position, transform.position) < 5f &&
        !storage.IsInUse() && Access(storage, player.GetPlayerID()) &&
        PrivateArea.CheckAccess(transform.position, 0f, false, false);

    /// <summary>
    /// Edit passes itself as the page callback, so the rule editor can reopen on another page
    /// through the same checks.
    /// </summary>
    private void Edit(int page)
    {
        if (!MayEdit(Player.m_localPlayer)) return;
        // The editor's third parameter is a generic delegate type. Choose is closed over that
        // delegate's first type argument and bound to this instance.
        var requester = OpenRules.GetParameters()[2].ParameterType;
        var choose = AccessTools.Method(typeof(AssignmentChest), nameof(Choose))
            .MakeGenericMethod(requester.GetGenericArguments()[0]);
        var callback = Delegate.CreateDelegate(requester, this, choose);
        OpenRules.Invoke(null, new object[] { transform, Record, callback,
            storage.m_name, "", null, new Action<int>(Edit), page });
    }

    /// <summary>
    /// The mode arrives as a value type, such as an enum, and is stored as its integer value.
    /// </summary>
    private void Choose<T>(T mode, string jobs) where T : struct
    {
        if (!MayEdit(Player.m_localPlayer)) return;
        // If ownership was not gained, nothing is written.
        view.ClaimOwnership();
        if (!view.IsOwner()) return;
        Record.Set(Mode, Convert.ToInt32(mode));
        Record.Set(Jobs, jobs ?? "");
        // The NPC side's static label-forgetting method is called after each write.
        ForgetLabels.Invoke(null, null);
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    private static class Configure
    {
        private static bool Prefix(Container __instance, Humanoid character,
            bool hold, bool alt, ref bool __result)
        {
            // Plain use, hold-use, other characters and ordinary chests all fall through to the
            // original Interact.
            if (!alt || hold || character != Player.m_localPlayer ||
                !__instance.TryGetComponent<AssignmentChest>(out var rack))
                return true;
            // Reports the interaction as handled and skips the original, so alt-use never opens
            // the inventory.
            __result = true;
            if (rack.MayEdit(Player.m_localPlayer)) rack.Edit(0);
            else character.Message(MessageHud.MessageType.Center,
                "The chest is busy or access is restricted.");
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    private static class Hint
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            // The hint appears only when the local player could edit right now.
            if (!__instance.TryGetComponent<AssignmentChest>(out var rack) ||
                rack.Record == null || !rack.MayEdit(Player.m_localPlayer)) return;
            // The key label depends on whether gamepad alternate functionality is active.
            var key = ZInput.IsGamepadActive() && ZInput.IsNonClassicFunctionality()
                ? "$KEY_JoyAltKeys" : "$KEY_AltPlace";
            __result += Localization.instance.Localize(
                "\n[<color=yellow>" + key + " + $KEY_Use</color>] Assign: " +
                Describe.Invoke(null, new object[] { rack.Record }));
        }
    }

    /// <summary>An assignment chest answers the worker rule lookup with its own record.</summary>
    [HarmonyPatch]
    private static class WorkerRules
    {
        /// <summary>
        /// The patch target is resolved by name when Harmony applies the patch.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod() =>
            AccessTools.Method(Rules, "RuleZdo");

        /// <summary>
        /// Other chests use the original lookup. An assignment chest returns its own record, which
        /// is null while its view is invalid.
        /// </summary>
        private static bool Prefix(Container chest, ref ZDO __result)
        {
            if (!chest || !chest.TryGetComponent<AssignmentChest>(out var rack))
                return true;
            __result = rack.Record;
            return false;
        }
    }
}
