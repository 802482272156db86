/*
 * Holds the saved progress of one town chapter and the rules that read it. ChapterState collects
 * everything per world: placement points, resource contributions keyed as "project:resource",
 * worker evidence keyed by worker and owner, grove choices, and one ConstructionState per
 * building, where B04 may be null while B03 and B05 start populated. ChapterRules works on that
 * state to build and check worker keys, give the bill per project and resource, clamp offers,
 * credit wood deposits, and decide whether a project counts as built or complete.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace FenraTro;

public sealed class ChapterState
{
    /// <summary>
    /// New instances take the current schema number, so a freshly created state is stamped with
    /// CurrentSchema.
    /// </summary>
    public int Schema = CurrentSchema;
    public const int CurrentSchema = 10;
    public long World;
    public bool Setup;
    public Dictionary<string, float[]> LandingPositions;
    public float CampX, CampY, CampZ, SiteX, SiteY, SiteZ, YardX, YardY, YardZ;
    public Dictionary<string, int> Contributions = new();
    public Dictionary<long, int> TreasuryFunding = new();
    public PendingContribution Pending;
    public Dictionary<string, WorkerEvidence> Workers = new();
    public Dictionary<long, GroveChoice> Grove = new();
    public Dictionary<long, bool> ClearingCompleted = new();
    public ContributionBook Deposits = new();
    public bool YardBuilt, ReservesFirstStocked;
    public HireBook Hires = new();
    public TownSquareState Square = new();
    public WorldStory Story = new();
    public ConstructionState B04;
    public ConstructionState B03 = new();
    public ConstructionState B05 = new();
}

public sealed class TownSquareState
{
    public bool Offered, Surveyed, Finishing, Open;
    public float X, Y, Z;
    public string Inspection;
    /// <summary>
    /// Applies a change to a copy of the square, swaps the copy in, then saves. If the save throws,
    /// the previous square object is put back and the exception is rethrown, so memory never keeps
    /// an unsaved change. The copy is a member-wise clone, which is enough here because every field
    /// is a value type or a string.
    /// </summary>
    internal static void SaveChange(ChapterState town, Action<TownSquareState> change, Action save)
    {
        var original = town.Square;
        var next = (TownSquareState)original.MemberwiseClone(); change(next); town.Square = next;
        try { save(); } catch { town.Square = original; throw; }
    }
}
public sealed class PendingContribution
{
    public long Player;
    public string Id, Target, Resource, Before, After;
    public int Amount;
}
public sealed class WorkerEvidence
{
    public long Owner, WorkerUid;
    public bool Qualified;
    public string OrderId;
    public int OrderStartDay;
    public int ProducedBudget, DepositedWood, PaidDays;
}
public sealed class GroveChoice
{
    public string Branch;
    public HashSet<string> Plants = new();
}

public static class ChapterRules
{
    /// <summary>
    /// Zero identities are refused, so every key names a real worker and owner. Invariant
    /// formatting keeps the key free of culture separators; uid 12 and owner 34 give
    /// "viking:12:34".
    /// </summary>
    public static string WorkerKey(long uid, long owner)
    {
        if (uid == 0 || owner == 0) throw new ArgumentException("Worker evidence requires persistent worker and owner identities.");
        return "viking:" + uid.ToString(CultureInfo.InvariantCulture) + ":" + owner.ToString(CultureInfo.InvariantCulture);
    }
    public static WorkerEvidence WorkerRecord(ChapterState town, long uid, long owner)
    {
        var key = WorkerKey(uid, owner);
        // Creates the record on first use, stamping it with the identities it was requested under.
        if (!town.Workers.TryGetValue(key, out var record)) town.Workers[key] = record = new WorkerEvidence { Owner = owner, WorkerUid = uid };
        // A stored record whose identities differ from its key is treated as a corrupted ledger
        // instead of being reused.
        if (record.Owner != owner || record.WorkerUid != uid) throw new InvalidOperationException("Worker evidence identity does not match its ledger key.");
        return record;
    }
    /// <summary>
    /// Flags records that carry produced, deposited or paid work but have no worker uid.
    /// WorkerRecord can never create such a record, because WorkerKey rejects a zero uid.
    /// </summary>
    public static bool UnboundWork(WorkerEvidence record) => record.WorkerUid == 0 && (record.ProducedBudget > 0 || record.DepositedWood > 0 || record.PaidDays > 0);
    /// <summary>
    /// Returns the amount needed of one resource for one project, and 0 for any pair not listed.
    /// </summary>
    public static int Required(string project, string resource) => project == "bunkhouse" && resource == "Wood" ? 385 :
        project == "bunkhouse" && resource == "Stone" ? 63 :
        project == "bunkhouse" && resource == "Coal" ? 1 :
        project == "trading_post" && resource == "Wood" ? 250 :
        project == "trading_post" && resource == "Coal" ? 1 :
        project == "greenward_station" && resource == "Wood" ? 376 :
        project == "greenward_station" && resource == "FineWood" ? 16 :
        project == "greenward_station" && resource == "BoneFragments" ? 10 :
        project == "greenward_station" && resource == "Bronze" ? 2 :
        project == "greenward_station" && resource == "LeatherScraps" ? 5 :
        project == "greenward_station" && resource == "Raspberry" ? 4 :
        project == "greenward_station" && resource == "Resin" ? 4 :
        project == "greenward_station" && resource == "Coal" ? 3 :
        project == "timber_yard" && resource == "Wood" ? 60 :
        project == "timber_yard" && resource == "Stone" ? 20 : 0;
    /// <summary>
    /// Offers what is still needed, capped by what is held and never negative: remaining 10 with 25
    /// in inventory gives 10, and remaining -3 gives 0.
    /// </summary>
    public static int Offer(int remaining, int inventory) => Math.Max(0, Math.Min(remaining, inventory));
    /// <summary>
    /// Gives a display name only once the project's building is finished, otherwise null.
    /// </summary>
    internal static string BuiltProject(ChapterState state, string project) =>
        project == "bunkhouse" && (state.B04?.Completed ?? false) ? "The bunkhouse" :
        project == "timber_yard" && state.YardBuilt ? "The timber yard" :
        project == "trading_post" && (state.B03?.Completed ?? false) ? "The trading post" :
        project == "greenward_station" && (state.B05?.Completed ?? false) ? "The guild lodge" : null;
    public static bool Complete(ChapterState state, string project)
    {
        // The three constructed projects return before the contribution check. The bunkhouse also
        // accepts a legacy completion flag, and the other two need their service moved, with the
        // station also needing its recruit reviewed.
        if (project == "bunkhouse") return (state.B04?.LegacyCompleted ?? false) || (state.B04?.Completed ?? false);
        if (project == "trading_post") return (state.B03?.Completed ?? false) && state.B03.ServiceMoved;
        if (project == "greenward_station") return (state.B05?.Completed ?? false) && state.B05.ServiceMoved && state.B05.RecruitReviewed;
        // Only reached for other projects, which need both Wood and Stone contributions at or
        // above the bill. A missing entry fails the check.
        foreach (var resource in new[] { "Wood", "Stone" })
            if (!state.Contributions.TryGetValue(project + ":" + resource, out var amount) || amount < Required(project, resource)) return false;
        // Of the projects that reach this line, only timber_yard can pass, so an unknown project
        // never counts as complete.
        return project == "bunkhouse" || project == "timber_yard";
    }
    /// <summary>
    /// Preserving completes the grove at once, while replanting needs at least three distinct
    /// plants.
    /// </summary>
    public static bool GroveComplete(GroveChoice choice) => choice != null && (choice.Branch == "preserve" || (choice.Branch == "replant" && choice.Plants.Count >= 3));
    /// <summary>
    /// Credits moved wood only up to the worker's remaining produced budget and moves that amount
    /// from budget to deposited. With budget 30 and 50 moved, 30 is credited, the budget drops to 0
    /// and deposited rises by 30. Unqualified workers and non-positive moves get nothing.
    /// </summary>
    public static int CreditDeposit(WorkerEvidence worker, int moved)
    {
        if (!worker.Qualified || moved <= 0) return 0;
        var credited = Math.Min(moved, worker.ProducedBudget); worker.ProducedBudget -= credited; worker.DepositedWood += credited; return credited;
    }
}
