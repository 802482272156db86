// Stand-in for the hireable-workers mod's settlement pieces (ValheimNpc): banner, guard post, chest rules and piece bounds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ValheimNpc
{
    // A settlement banner: workers based here work, store and draw wages within its radius. Its raid policy
    // (vnpc_raid_policy, set at the banner) sends workers with a bunk to it during a raid.
    public class SettlementBanner : MonoBehaviour, Hoverable, Interactable
    {
        public const string PrefabName = "vnpc_settlement_banner";
        internal static readonly int RaidPolicyKey = "vnpc_raid_policy".GetStableHashCode();
        public float m_radius = 40f;

        private ZNetView View => GetComponent<ZNetView>();
        private bool Shelters => View && View.IsValid() && View.GetZDO().GetInt(RaidPolicyKey, 0) != 0;
        private string Policy => Shelters ? "shelter in their bunks" : "keep working";

        public string GetHoverName() => "Settlement banner";

        public string GetHoverText() => GetHoverName() + "\nIn a raid, workers " + Policy +
                                        "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Change raid policy";

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !alt || !(user is Player player) || !View || !View.IsValid()) return false;
            View.ClaimOwnership();
            View.GetZDO().Set(RaidPolicyKey, Shelters ? 0 : 1);
            player.Message(MessageHud.MessageType.Center, "In a raid, workers " + Policy + ".");
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    // A guard post banner; its guard stands a little in front of it.
    public class GuardMarker : MonoBehaviour, Hoverable, Interactable
    {
        public const string PrefabName = "vnpc_guard_post_plain";
        internal static readonly List<GuardMarker> Instances = new List<GuardMarker>();

        private Vector3 StandPoint => transform.position + transform.forward * 1.2f;
        internal Vector3 Stand => StandPoint;

        private void Awake() => Instances.Add(this);
        private void OnDestroy() => Instances.Remove(this);

        public string GetHoverName() => "Guard post";

        public string GetHoverText()
        {
            string guard = VikingNpc.GuardNameAt(transform.position);
            return GetHoverName() + "\n" + (guard != null ? "Guard: " + guard : "No guard posted") +
                   "\n[<color=yellow><b>$KEY_Use</b></color>] Post your nearest guard here" +
                   "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Release this post";
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player player)) return false;
            var point = StandPoint;
            if (alt)
            {
                foreach (var npc in VikingNpc.All.Where(n => n && n.IsOwnedBy(player) && n.PostedAt(point)).ToArray()) npc.Unpost();
                return true;
            }
            var guard = VikingNpc.All
                .Where(n => n && n.IsOwnedBy(player) && n.HasJob(VikingJob.Guard) && !n.IsDowned() && !n.PostedAt(point) &&
                            Vector3.Distance(n.transform.position, point) <= 50f)
                .OrderBy(n => Vector3.Distance(n.transform.position, point)).FirstOrDefault();
            if (!guard) { player.Message(MessageHud.MessageType.Center, "None of your guards is near."); return true; }
            guard.PostAt(point);
            player.Message(MessageHud.MessageType.Center, guard.GetDisplayName() + " takes this post.");
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    public static class NpcModules
    {
        // The bounds of a piece's renderers and solid colliders, in the piece's own frame.
        public static Bounds PieceBounds(GameObject piece)
        {
            if (!piece) return new Bounds();
            var root = piece.transform;
            bool any = false;
            var bounds = new Bounds();
            void Add(Bounds world)
            {
                var min = world.min; var max = world.max;
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                    var local = root.InverseTransformPoint(corner);
                    if (!any) { bounds = new Bounds(local, Vector3.zero); any = true; }
                    else bounds.Encapsulate(local);
                }
            }
            foreach (var renderer in piece.GetComponentsInChildren<Renderer>(true))
                if (renderer) Add(renderer.bounds);
            foreach (var collider in piece.GetComponentsInChildren<Collider>(true))
                if (collider && !collider.isTrigger) Add(collider.bounds);
            return bounds;
        }
    }

    // What workers may do with a chest: anything, only wages, only their jobs' goods, or nothing.
    public enum ChestMode { Any = 0, Treasury = 1, Jobs = 2, Ignore = 3 }

    public static class ChestTags
    {
        internal static readonly int ModeKey = "vnpc_tag_mode".GetStableHashCode();
        internal static readonly int JobsKey = "vnpc_tag_jobs".GetStableHashCode();
        private static Action<ChestMode, string> s_choose;
        private static Action<int> s_page;

        public static bool IsOpen => s_choose != null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ZDO RuleZdo(Container chest)
        {
            if (!chest) return null;
            var view = chest.GetComponent<ZNetView>();
            return view && view.IsValid() ? view.GetZDO() : null;
        }

        public static ChestMode Mode(ZDO record) => record == null ? ChestMode.Any : (ChestMode)record.GetInt(ModeKey, 0);

        public static List<VikingJob> Jobs(ZDO record) =>
            record == null ? new List<VikingJob>() : VikingNpc.ParseJobList(record.GetString(JobsKey, ""));

        public static string Describe(ZDO record)
        {
            switch (Mode(record))
            {
                case ChestMode.Treasury: return "Treasury (wages only)";
                case ChestMode.Ignore: return "Do not touch";
                case ChestMode.Jobs:
                    var jobs = Jobs(record);
                    return jobs.Count == 0 ? "No jobs" : "Jobs: " + string.Join(", ", jobs);
                default: return "Any worker";
            }
        }

        // Opens the rule dialog; the choice comes back through choose, page turns through page.
        public static void OpenRules(Transform anchor, ZDO record, Action<ChestMode, string> choose, string title,
            string subtitle, List<VikingJob> offered, Action<int> page, int pageIndex)
        {
            if (record == null || choose == null) return;
            s_choose = choose;
            s_page = page;
        }

        // The dialog's buttons: a rule, a page, or closing it.
        public static void Answer(ChestMode mode, string jobs)
        {
            var choose = s_choose;
            Close();
            choose?.Invoke(mode, jobs ?? "");
        }

        public static void Turn(int page)
        {
            var turn = s_page;
            Close();
            turn?.Invoke(page);
        }

        public static void Close() { s_choose = null; s_page = null; }
    }

    public static class ChestSigns
    {
        // Up to three item icons that show a chest's rule.
        public static List<Sprite> RuleIcons(ZDO record, string prefab)
        {
            var names = new List<string>();
            switch (ChestTags.Mode(record))
            {
                case ChestMode.Treasury: names.Add("Coins"); break;
                case ChestMode.Jobs: names.AddRange(ChestTags.Jobs(record).Select(VikingNpc.JobIcon).Where(n => n != null)); break;
            }
            var icons = new List<Sprite>();
            foreach (var name in names.Take(3))
            {
                var item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
                var drop = item ? item.GetComponent<ItemDrop>() : null;
                var sprites = drop ? drop.m_itemData?.m_shared?.m_icons : null;
                if (sprites != null && sprites.Length > 0 && sprites[0]) icons.Add(sprites[0]);
            }
            return icons;
        }
    }
}
