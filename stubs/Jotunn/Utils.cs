// Stand-in for Jotunn.Utils: the network compatibility declaration a plugin carries.
using System;

namespace Jotunn.Utils;

public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
public enum VersionStrictness { None, Major, Minor, Patch }

[AttributeUsage(AttributeTargets.Class)]
public class NetworkCompatibilityAttribute : Attribute
{
    public CompatibilityLevel EnforceModOnClients { get; set; }
    public VersionStrictness EnforceSameVersion { get; set; }
    public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
    {
        EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion;
    }
}
