// Stand-in for the game's characters: only the types and members the project uses.
using UnityEngine;

public class Character : Object
{
    private HitData m_lastHit;
}
public class Humanoid : Character { }
public class Player : Humanoid
{
    public static Player m_localPlayer;
}
public class HitData
{
    public enum HitType { Undefined }
    public HitType m_hitType;
}
