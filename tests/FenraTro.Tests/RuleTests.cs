/*
 * Pins the rule classes without the game host: terrain survey sampling, bone-weight coverage
 * checks for garments, the contribution, hire and story ledgers, and world selection by name. The
 * ledger tests share one pattern: every request carries a 32-digit GUID id, repeating a
 * reservation with the same id returns the same receipt, a conflicting reuse throws
 * InvalidOperationException, and a commit succeeds once and then returns false. Cancelling an id
 * that was never reserved leaves a cancelled record, and later reservations with that id return it
 * instead of a new one.
 */
using System.Collections.Generic;
using System.Linq;
using FenraTro;
using Xunit;

public class RuleTests
{
    /// <summary>
    /// W builds one bone-weight pair, the form in which the coverage rules take their weights.
    /// </summary>
    static KeyValuePair<string, float> W(string bone, float w) => new(bone, w);

    [Fact]
    public void TerrainSurveyGridAndPreparation()
    {
        // The survey takes 54 samples; sample 10 lies at east -3, north -7, and the last one, 53,
        // at east 5, north 9.
        Assert.Equal(54, TerrainPreparationRules.SampleCount);
        Assert.Equal((-3, -7), (TerrainPreparationRules.East(10), TerrainPreparationRules.North(10)));
        Assert.Equal((5, 9), (TerrainPreparationRules.East(53), TerrainPreparationRules.North(53)));
        // IsPrepared accepts (31.4, 31.9) but refuses (31, 31.6), (30.9, 31) and a NaN height,
        // which fixes both edges of the accepted band.
        Assert.True(TerrainPreparationRules.IsPrepared(31.4f, 31.9f));
        Assert.False(TerrainPreparationRules.IsPrepared(31f, 31.6f));
        Assert.False(TerrainPreparationRules.IsPrepared(30.9f, 31f));
        Assert.False(TerrainPreparationRules.IsPrepared(float.NaN, 31f));
        var flat = Enumerable.Repeat(32f, 54).ToArray();
        // Ready needs exactly 54 samples, all prepared: 53 flat samples fail, and so does raising
        // one sample to 33, after which Prepared counts the other 53.
        Assert.True(TerrainPreparationRules.Ready(flat, 32f));
        Assert.False(TerrainPreparationRules.Ready(flat.Take(53).ToArray(), 32f));
        flat[7] = 33f;
        Assert.False(TerrainPreparationRules.Ready(flat, 32f));
        Assert.Equal(53, TerrainPreparationRules.Prepared(flat, 32f));
    }

    [Fact]
    public void CoverageRulesNeedCoveredWeightAndBounds()
    {
        // EddaCovered passes when all weight lies on Spine and Hips; 0.01 on LeftArm fails it, as
        // do an empty weight list, a 0.27 offset on the first axis and a NaN height.
        Assert.True(BodyCoverageRules.EddaCovered(0f, 1f, 0f, new[] { W("Spine", 0.5f), W("Hips", 0.5f) }));
        Assert.False(BodyCoverageRules.EddaCovered(0f, 1f, 0f, new[] { W("Spine", 0.99f), W("LeftArm", 0.01f) }));
        Assert.False(BodyCoverageRules.EddaCovered(0f, 1f, 0f, new KeyValuePair<string, float>[0]));
        Assert.False(BodyCoverageRules.EddaCovered(0.27f, 1f, 0f, new[] { W("Spine", 1f) }));
        Assert.False(BodyCoverageRules.EddaCovered(0f, float.NaN, 0f, new[] { W("Spine", 1f) }));
        // Clothes ignores a LeftArm entry of weight 0 but fails on any Head weight and on a
        // Spine-only total of 0.98.
        Assert.True(YrsaCoverageRules.Clothes(0.28f, 1.46f, 0f, new[] { W("Spine", 1f), W("LeftArm", 0f) }));
        Assert.False(YrsaCoverageRules.Clothes(0f, 1f, 0f, new[] { W("Spine", 0.9f), W("Head", 0.1f) }));
        Assert.False(YrsaCoverageRules.Clothes(0f, 1f, 0f, new[] { W("Spine", 0.98f) }));
    }

    [Fact]
    public void FootCoverageKeepsToOneSideAndGroundBand()
    {
        // Foot gets fixed bounds of -1 to 1 on all three axes, so only height, side and bone names
        // vary between cases.
        bool Foot(float y, string side, params KeyValuePair<string, float>[] w) =>
            YrsaCoverageRules.Foot(0f, y, 0f, w, side, -1f, 1f, -1f, 1f, -1f, 1f);
        // Left foot and toe weights pass at height 0.1; a right-foot weight on the left side,
        // lower-case side and bone names, a height of 0.29 and a NaN bound all fail.
        Assert.True(Foot(0.1f, "Left", W("LeftFoot", 0.5f), W("LeftToeBase", 0.5f)));
        Assert.False(Foot(0.1f, "Left", W("RightFoot", 1f)));
        Assert.False(Foot(0.1f, "left", W("leftFoot", 1f)));
        Assert.False(Foot(0.29f, "Right", W("RightFoot", 1f)));
        Assert.False(YrsaCoverageRules.Foot(0f, 0.1f, 0f, new[] { W("LeftFoot", 1f) }, "Left", float.NaN, 1f, -1f, 1f, -1f, 1f));
    }
}

public class LedgerRuleTests
{
    /// <summary>
    /// Id makes a 32-hex-digit GUID string, the only id form the rules take, as the not-a-guid
    /// reservation shows.
    /// </summary>
    static string Id() => System.Guid.NewGuid().ToString("N");
    static System.InvalidOperationException Refused(System.Action act) => Assert.Throws<System.InvalidOperationException>(act);

    [Fact]
    public void ContributionsTrimReplayAndCommitOnce()
    {
        var town = new ChapterState(); string id = Id();
        town.Contributions["bunkhouse:Wood"] = 300;
        // With 300 Wood already in the bunkhouse, an offer of 100 is trimmed to 85, which fills
        // the total of 385 checked after the commit.
        var first = ContributionRules.Reserve(town, id, "p1", 7, "bunkhouse", "Wood", 100);
        Assert.Equal(85, first.Amount);
        Assert.Same(first, ContributionRules.Reserve(town, id, "p1", 7, "bunkhouse", "Wood", 100));
        // The same id with another amount throws, and a fresh id from p1 on day 7 for Stone throws
        // as well.
        Refused(() => ContributionRules.Reserve(town, id, "p1", 7, "bunkhouse", "Wood", 50));
        Refused(() => ContributionRules.Reserve(town, Id(), "p1", 7, "bunkhouse", "Stone", 10));
        // With 85 reserved the Wood need is full, so another player's offer fails with an already
        // supplied message.
        Assert.Contains("already supplied", Refused(() => ContributionRules.Reserve(town, Id(), "p2", 8, "bunkhouse", "Wood", 10)).Message);
        Assert.True(ContributionRules.Commit(town, first));
        Assert.False(ContributionRules.Commit(town, first));
        Assert.Equal(385, town.Contributions["bunkhouse:Wood"]);
        // A new receipt that only shares the id is not the reserved object and is refused.
        Refused(() => ContributionRules.Commit(town, new ContributionTransfer { Id = id }));
    }

    [Fact]
    public void ContributionAmountsAndCancellation()
    {
        // Valid amounts depend on the target: one coin to the treasury is refused and two are
        // accepted, 29 Wood for preserving the grove fails while 20 for replanting passes, and the
        // bunkhouse takes no coins.
        Assert.False(ContributionRules.ValidAmount("treasury", "Coins", 1));
        Assert.True(ContributionRules.ValidAmount("treasury", "Coins", 2));
        Assert.False(ContributionRules.ValidAmount("grove:preserve", "Wood", 29));
        Assert.True(ContributionRules.ValidAmount("grove:replant", "Wood", 20));
        Assert.False(ContributionRules.ValidAmount("bunkhouse", "Coins", 1));
        Refused(() => ContributionRules.Reserve(new ChapterState(), "not-a-guid", "p1", 7, "treasury", "Coins", 5));
        var town = new ChapterState(); string id = Id();
        // Cancelling an id that was never reserved stores a cancelled record with amount 0;
        // reserving that id afterwards hands the record back, and it can never be committed.
        var unknown = ContributionRules.Cancel(town, id, "p1", 7, "treasury", "Coins", 5);
        Assert.Equal(("cancelled", 0), (unknown.Status, unknown.Amount));
        Assert.Same(unknown, ContributionRules.Reserve(town, id, "p1", 7, "treasury", "Coins", 5));
        Refused(() => ContributionRules.Commit(town, unknown));
    }

    [Fact]
    public void GroveDecisionIsTakenOnce()
    {
        var town = new ChapterState();
        StoryRules.Mission(town.Story, "rb_07_grove");
        var t = ContributionRules.Reserve(town, Id(), "p1", 7, "grove:replant", "Wood", 20);
        // A pending replant reservation already blocks the other branch; after the commit the
        // refusal says the branch is already chosen.
        Refused(() => ContributionRules.Reserve(town, Id(), "p2", 8, "grove:preserve", "Wood", 30));
        // Commit refuses 0 as its last argument and accepts 5; the commit records the branch and
        // the transfer id as the grove order.
        Refused(() => ContributionRules.Commit(town, t, 0));
        Assert.True(ContributionRules.Commit(town, t, 5));
        Assert.Equal(("replant", t.Id), (town.Story.GroveBranch, town.Story.GroveOrder));
        Assert.Contains("already chosen", Refused(() => ContributionRules.Reserve(town, Id(), "p2", 8, "grove:preserve", "Wood", 30)).Message);
        // RecordSapling takes each value once per order: 10, 11 and 12 are recorded, while a
        // repeat of 10 and a fourth value, 13, are refused.
        Assert.True(StoryRules.RecordSapling(town.Story, t.Id, 7, 10, 1));
        Assert.False(StoryRules.RecordSapling(town.Story, t.Id, 7, 10, 1));
        Assert.True(StoryRules.RecordSapling(town.Story, t.Id, 7, 11, 1) && StoryRules.RecordSapling(town.Story, t.Id, 7, 12, 1));
        Assert.False(StoryRules.RecordSapling(town.Story, t.Id, 7, 13, 1));
    }

    [Fact]
    public void HireReceiptsMoveReservedApplyingCommitted()
    {
        var book = new HireBook(); string id = Id();
        // Hire reservations are keyed by id: the same id returns the same receipt even with
        // another name, the same id with another player throws, and a new id from p1 for applicant
        // 42 on day 9 also throws.
        var t = HireRules.Reserve(book, id, "p1", 7, 42, "Greenward Woodcutter");
        Assert.Same(t, HireRules.Reserve(book, id, "p1", 7, 42, "x"));
        Refused(() => HireRules.Reserve(book, id, "p2", 7, 42, "x"));
        Refused(() => HireRules.Reserve(book, Id(), "p1", 9, 42, "x"));
        // A receipt must be marked Applying before it can commit; once it is applying it cannot be
        // cancelled, and a commit naming applicant 43 instead of 42 is refused.
        Refused(() => HireRules.Commit(book, t, 42, 7, id));
        HireRules.Applying(book, t);
        Refused(() => HireRules.Cancel(book, id, "p1", 7, 42));
        Refused(() => HireRules.Commit(book, t, 43, 7, id));
        Assert.True(HireRules.Commit(book, t, 42, 7, id));
        Assert.False(HireRules.Commit(book, t, 42, 7, id));
        string other = Id();
        Assert.Equal("cancelled", HireRules.Cancel(book, other, "p1", 7, 42).Status);
        Assert.Equal("cancelled", HireRules.Reserve(book, other, "p1", 7, 42, "x").Status);
        // With applicant 42 last seen on day 5, a replacement is due on day 5 while the committed
        // transfer is in the book, not once the transfers are cleared, and again on day 6 or when
        // the last argument is true.
        book.LastApplicant = 42; book.LastApplicantDay = 5;
        Assert.True(HireRules.ReplacementDue(book, 5, false));
        book.Transfers.Clear();
        Assert.False(HireRules.ReplacementDue(book, 5, false));
        Assert.True(HireRules.ReplacementDue(book, 6, false) && HireRules.ReplacementDue(book, 5, true));
    }

    [Fact]
    public void StoryMissionsOpenInOrderAndFreezeEligibility()
    {
        var story = new WorldStory();
        // At the start only the first mission is open; the second opens once the first completes,
        // and an unknown id never opens.
        Assert.True(StoryRules.Unlocked(story, "rb_01_arrivals"));
        Assert.False(StoryRules.Unlocked(story, "rb_02_roof") || StoryRules.Unlocked(story, "rb_99"));
        // Credit needs the player to have joined and is given once; Complete also succeeds only
        // once, and after it no more credit is given.
        Assert.False(StoryRules.Credit(story, "rb_01_arrivals", "p1"));
        StoryRules.Mission(story, "rb_01_arrivals").Joined.UnionWith(new[] { "p1", "p2" });
        Assert.True(StoryRules.Credit(story, "rb_01_arrivals", "p1"));
        Assert.False(StoryRules.Credit(story, "rb_01_arrivals", "p1"));
        Assert.True(StoryRules.Complete(story, "rb_01_arrivals", System.DateTime.UtcNow));
        Assert.False(StoryRules.Complete(story, "rb_01_arrivals", System.DateTime.UtcNow));
        Assert.False(StoryRules.Credit(story, "rb_01_arrivals", "p2"));
        // Eligibility is fixed at completion: p1 was credited and qualifies, while p2 joined but
        // was never credited and does not.
        Assert.True(StoryRules.RewardEligible(story, "rb_01_arrivals", "p1"));
        Assert.False(StoryRules.RewardEligible(story, "rb_01_arrivals", "p2"));
        Assert.True(StoryRules.Unlocked(story, "rb_02_roof"));
        // A completion written straight into rb_03_charter leaves the count at 1.
        story.Missions["rb_03_charter"] = new StoryMission { CompletedUtc = System.DateTime.UtcNow };
        Assert.Equal(1, StoryRules.CompletedCount(story));
        Assert.Throws<System.ArgumentException>(() => StoryRules.Mission(story, "rb_99"));
    }

    [Fact]
    public void WorldPolicyMatchesExactNamesAndLandings()
    {
        // Enabled looks for the exact world name in a comma list with spaces trimmed; a different
        // case or a blank list means the world is off.
        Assert.True(WorldPolicy.Enabled("RPGTest", " Other , RPGTest "));
        Assert.False(WorldPolicy.Enabled("rpgtest", "RPGTest") || WorldPolicy.Enabled("RPGTest", " "));
        // A landing entry is world|x|z, with spaces allowed around the numbers; 8000 on both axes,
        // another world's entry or a missing field make TryLanding fail.
        Assert.True(WorldPolicy.TryLanding("RPGTest", "RPGTest| -120 |45", out int x, out int z));
        Assert.Equal((-120, 45), (x, z));
        Assert.False(WorldPolicy.TryLanding("RPGTest", "RPGTest|8000|8000", out _, out _));
        Assert.False(WorldPolicy.TryLanding("RPGTest", "Other|1|1", out _, out _));
        Assert.False(WorldPolicy.TryLanding("RPGTest", "RPGTest|1", out _, out _));
    }
}
