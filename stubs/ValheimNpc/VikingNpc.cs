// Stand-in for the worker mod's hireable NPC (ValheimNpc): a small working replacement.
using UnityEngine;

namespace ValheimNpc
{
    public class VikingNpc : Object { }
    internal static class PlayerDowned
    {
        private static Player s_downedPlayer;
        public static bool LocalDowned => s_downedPlayer;
        private static void Die(Player player) { }
    }
}
