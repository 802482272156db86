// Stand-in for the hireable-workers mod's prefabs (ValheimNpc): the Viking, the settlement banner and the guard post.
using UnityEngine;

namespace ValheimNpc
{
    // Adds the mod's prefabs to the scene's prefab list once a scene exists.
    public static class Prefabs
    {
        private static ZNetScene s_scene;
        private static GameObject s_viking, s_banner, s_post;

        public static void Register()
        {
            var scene = ZNetScene.instance;
            if (!scene || scene == s_scene) return;
            s_scene = scene;
            s_viking ??= Viking();
            s_banner ??= Piece(SettlementBanner.PrefabName, typeof(SettlementBanner));
            s_post ??= Piece(GuardMarker.PrefabName, typeof(GuardMarker));
            foreach (var prefab in new[] { s_viking, s_banner, s_post })
                if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            // Looking one up re-indexes the scene, so records saved before this moment load too.
            scene.GetPrefab(VikingNpc.PrefabName);
        }

        private static GameObject Asset(string name)
        {
            var go = new GameObject(name);
            EngineLoop.MakeAsset(go);
            return go;
        }

        private static GameObject Viking()
        {
            var go = Asset(VikingNpc.PrefabName);
            var view = go.AddComponent<ZNetView>();
            view.m_persistent = true;
            go.AddComponent<ZSyncTransform>();
            var body = go.AddComponent<Humanoid>();
            body.m_name = "Viking";
            body.m_faction = global::Character.Faction.Players;
            var ai = go.AddComponent<VikingAI>();
            ai.m_viewRange = 10f;
            ai.m_hearRange = 10f;
            var bag = new GameObject("Backpack");
            bag.transform.SetParent(go.transform, false);
            var backpack = bag.AddComponent<Container>();
            backpack.m_name = "Backpack";
            backpack.m_width = 8;
            backpack.m_height = 4;
            // The backpack keeps its items in the Viking's own record.
            backpack.m_rootObjectOverride = view;
            go.AddComponent<VikingNpc>();
            return go;
        }

        private static GameObject Piece(string name, System.Type marker)
        {
            var go = Asset(name);
            var view = go.AddComponent<ZNetView>();
            view.m_persistent = true;
            go.AddComponent<global::Piece>();
            go.AddComponent(marker);
            return go;
        }
    }
}
