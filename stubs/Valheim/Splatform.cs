// Stand-in for the game's platform layer (Splatform): platform user ids.
namespace Splatform
{
    public struct PlatformUserID : System.IEquatable<PlatformUserID>
    {
        public string m_platform;
        public string m_userID;

        public PlatformUserID(string platform, string userID) { m_platform = platform; m_userID = userID; }

        // Parses "Platform_id", the form ToString writes.
        public PlatformUserID(string combined)
        {
            int cut = combined?.IndexOf('_') ?? -1;
            m_platform = cut > 0 ? combined.Substring(0, cut) : "";
            m_userID = cut > 0 ? combined.Substring(cut + 1) : combined;
        }

        public bool IsValid => !string.IsNullOrEmpty(m_platform) && !string.IsNullOrEmpty(m_userID);
        public override string ToString() => IsValid ? m_platform + "_" + m_userID : "";
        public bool Equals(PlatformUserID other) => m_platform == other.m_platform && m_userID == other.m_userID;
        public override bool Equals(object obj) => obj is PlatformUserID other && Equals(other);
        public override int GetHashCode() => System.HashCode.Combine(m_platform, m_userID);
        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.Equals(b);
        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !a.Equals(b);
    }
}
