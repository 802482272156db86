// Stand-in for Trav's Server NPCs actor: the TSN_NPC component that reads its profile from the ZDO and shows a visual.
using System.Runtime.CompilerServices;
using TravsServerNPCs.Client;
using TravsServerNPCs.Server;
using TravsServerNPCs.Shared;
using TravsServerNPCs.UI;
using UnityEngine;

namespace TravsServerNPCs.Npc
{
    // Registers the TSN_NPC prefab (a persistent ZNetView, a body collider, a Piece and NpcComponent) with the scene.
    public static class NpcPrefab
    {
        public const string Name = NpcRegistry.Prefab;
        private static GameObject _prefab;

        public static void Ensure()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.GetPrefab(Name) != null) return;
            if (_prefab == null)
            {
                _prefab = new GameObject(Name);
                EngineLoop.MakeAsset(_prefab);
                _prefab.AddComponent<ZNetView>().m_persistent = true;
                CapsuleCollider body = _prefab.AddComponent<CapsuleCollider>();
                body.center = new Vector3(0f, 0.9f, 0f); body.height = 1.8f; body.radius = 0.4f;
                _prefab.AddComponent<NpcComponent>();
                // The NPC is placed like a building piece: the project's plot checks find its ZDO through GetComponentInParent<Piece>().
                _prefab.AddComponent<Piece>().m_canBeRemoved = false;
            }
            scene.m_prefabs.Add(_prefab);
            scene.m_namedPrefabs[Name.GetStableHashCode()] = _prefab;
        }
    }

    public class NpcVisual
    {
        public GameObject Root;
        public string ProfileId;
    }

    // ZDO keys: tsn_profile (profile id), tsn_name (display name override), tsn_rev (raised on every change).
    public class NpcComponent : MonoBehaviour
    {
        private ZNetView _nview;
        private NpcVisual _visual;
        private int _rev = -1;

        public string ProfileId { get; private set; } = "";
        public NpcProfile Profile => (ClientState.Config ?? ServerHost.Config.Current)?.GetProfile(ProfileId);
        public string DisplayName { get; private set; } = "";

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            Apply();
        }

        private void Update()
        {
            ZDO zdo = _nview != null ? _nview.GetZDO() : null;
            if (zdo != null && zdo.GetInt("tsn_rev", 0) != _rev) Apply();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy()
        {
            if (_visual?.Root != null) Destroy(_visual.Root);
            _visual = null;
        }

        private void Apply()
        {
            ZDO zdo = _nview != null ? _nview.GetZDO() : null;
            if (zdo == null) return;
            _rev = zdo.GetInt("tsn_rev", 0);
            string profile = zdo.GetString("tsn_profile", "");
            string name = zdo.GetString("tsn_name", "");
            DisplayName = !string.IsNullOrEmpty(name) ? name : (ServerHost.Config.Current.GetProfile(profile)?.Name ?? profile);
            if (_visual == null || _visual.ProfileId != profile) { ProfileId = profile; BuildVisual(); }
            if (ServerHost.Running) ServerHost.Registry.Refresh(zdo);
        }

        // The body is a local copy of the player's visual when the game offers one, dressed by its
        // own VisEquipment that has no network view (the NPC's looks come from its profile).
        private void BuildVisual()
        {
            if (_visual?.Root != null) Destroy(_visual.Root);
            GameObject player = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
            Transform source = player != null ? player.transform.Find("Visual") : null;
            GameObject root = source != null ? Instantiate(source.gameObject, transform) : new GameObject("Visual");
            root.name = "Visual";
            root.transform.SetParent(transform, false);
            root.transform.localPosition = Vector3.zero;
            root.transform.localRotation = Quaternion.identity;
            VisEquipment template = player != null ? player.GetComponent<VisEquipment>() : null;
            if (template != null && root.GetComponentInChildren<VisEquipment>(true) == null)
            {
                VisEquipment equipment = root.AddComponent<VisEquipment>();
                equipment.m_models = template.m_models;
                equipment.m_isPlayer = false;
                equipment.m_bodyModel = Deep(root.transform, template.m_bodyModel)?.GetComponent<SkinnedMeshRenderer>();
                equipment.m_leftHand = Deep(root.transform, template.m_leftHand);
                equipment.m_rightHand = Deep(root.transform, template.m_rightHand);
                equipment.m_helmet = Deep(root.transform, template.m_helmet);
                equipment.m_backShield = Deep(root.transform, template.m_backShield);
                equipment.m_backMelee = Deep(root.transform, template.m_backMelee);
                equipment.m_backTwohandedMelee = Deep(root.transform, template.m_backTwohandedMelee);
                equipment.m_backBow = Deep(root.transform, template.m_backBow);
                equipment.m_backTool = Deep(root.transform, template.m_backTool);
                equipment.m_backAtgeir = Deep(root.transform, template.m_backAtgeir);
                equipment.SetModel(Mathf.Max(0, Profile?.Model ?? 0));
                // The profile's hair and beard (item prefab names), worn like the player's.
                if (!string.IsNullOrEmpty(Profile?.Hair)) equipment.SetHairItem(Profile.Hair.GetStableHashCode());
                if (!string.IsNullOrEmpty(Profile?.Beard)) equipment.SetBeardItem(Profile.Beard.GetStableHashCode());
                // Dressed at once, so the profile's own body is in place before anyone sees the visual.
                HarmonyLib.AccessTools.Method(typeof(VisEquipment), "UpdateVisuals").Invoke(equipment, null);
            }
            _visual = new NpcVisual { Root = root, ProfileId = ProfileId };
        }

        // The copy of a template part, found by name under root.
        private static Transform Deep(Transform root, Component part)
        {
            if (part == null) return null;
            if (root.name == part.name) return root;
            foreach (Transform child in root) { Transform found = Deep(child, part); if (found != null) return found; }
            return null;
        }

        public string GetHoverName() => DisplayName;
        public string GetHoverText() => DisplayName + "\n[E] Talk";

        // Talking reports a talk event for this profile and opens the greeting.
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user == null || user != Player.m_localPlayer) return false;
            NpcProfile profile = Profile;
            if (profile == null) return false;
            QuestClient.Report("talk", ProfileId, 1);
            DialoguePanel.Open(profile);
            Conversation.Anchor = transform.position;
            return true;
        }
    }
}
