// Stand-in for Trav's Server NPCs plugin entry: loads content packs, registers TSN_NPC and runs the server host.
using System.IO;
using BepInEx;
using TravsServerNPCs.Server;

namespace TravsServerNPCs
{
    [BepInPlugin(Guid, "Trav's Server NPCs", Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "trav.travsservernpcs";
        public const string Version = "1.3.2";
        public static Plugin Instance { get; private set; }

        // Content packs: every *.json in config/TravsServerNPCs/content, then any embedded
        // *TravContentPack.json resource (at world start), or ServerHost.Config.Load(json).
        private void Awake()
        {
            Instance = this;
            ServerHost.Config.LoadFolder(Path.Combine(Paths.ConfigPath, "TravsServerNPCs", "content"));
        }

        private void Update()
        {
            Npc.NpcPrefab.Ensure();
            ServerHost.Tick();
            UI.Conversation.Tick();
        }

        private void OnDestroy() { ServerHost.Stop(); }
    }
}
