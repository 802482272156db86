/*
 * Parses per-world configuration and holds the persisted story record for a world. WorldPolicy
 * reads a landing setting of the form world|x|z and checks whether a world appears in a
 * comma-separated list. Both compare world names ordinally, so matching is case-sensitive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace FenraTro
{
    // Keep world landings configurable without accepting a generated planet edge.
    public static class WorldPolicy
    {
        public static bool TryLanding(string world, string setting, out int x, out int z)
        {
            x = 0; z = 0;
            if (String.IsNullOrWhiteSpace(world) || String.IsNullOrWhiteSpace(setting)) return false;
            string[] fields = setting.Split('|');
            // The setting needs exactly three fields, and its first field, once trimmed, must
            // equal the world name.
            if (fields.Length != 3 || !String.Equals(fields[0].Trim(), world, StringComparison.Ordinal)) return false;
            // Both coordinates must parse as invariant integers inside a 10500 radius; x=8000 and
            // z=7000 fit the square, but 113,000,000 exceeds 110,250,000.
            return Int32.TryParse(fields[1].Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out x)
                && Int32.TryParse(fields[2].Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out z)
                && x >= -10500 && x <= 10500 && z >= -10500 && z <= 10500 && (long)x * x + (long)z * z < 10500L * 10500L;
        }

        public static bool Enabled(string world, string configured)
        {
            if (String.IsNullOrEmpty(world) || String.IsNullOrWhiteSpace(configured)) return false;
            // Names from the list are trimmed; the world name is compared exactly as given.
            foreach (string name in configured.Split(','))
                if (String.Equals(world, name.Trim(), StringComparison.Ordinal)) return true;
            return false;
        }
    }

    public sealed class WorldStory
    {
        public bool Migrated;
        public Dictionary<string, StoryMission> Missions = new Dictionary<string, StoryMission>();
        public HashSet<string> EmploymentGrants = new HashSet<string>();
        public HashSet<string> Witnesses = new HashSet<string>();
        public string GroveBranch, GroveAuthor;
        public long GroveDecisionTicks;
        public HashSet<string> GrovePlants = new HashSet<string>();
        public string GroveOrder;
    }
}
