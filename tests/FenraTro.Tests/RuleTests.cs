using System.Collections.Generic;
using System.Linq;
using FenraTro;
using Xunit;

public class RuleTests
{
    static KeyValuePair<string, float> W(string bone, float w) => new(bone, w);

    [Fact]
    public void TerrainSurveyGridAndPreparation()
    {
        Assert.Equal(54, TerrainPreparationRules.SampleCount);
        Assert.Equal((-3, -7), (TerrainPreparationRules.East(10), TerrainPreparationRules.North(10)));
        Assert.Equal((5, 9), (TerrainPreparationRules.East(53), TerrainPreparationRules.North(53)));
        Assert.True(TerrainPreparationRules.IsPrepared(31.4f, 31.9f));
        Assert.False(TerrainPreparationRules.IsPrepared(31f, 31.6f));
        Assert.False(TerrainPreparationRules.IsPrepared(30.9f, 31f));
        Assert.False(TerrainPreparationRules.IsPrepared(float.NaN, 31f));
        var flat = Enumerable.Repeat(32f, 54).ToArray();
        Assert.True(TerrainPreparationRules.Ready(flat, 32f));
        Assert.False(TerrainPreparationRules.Ready(flat.Take(53).ToArray(), 32f));
        flat[7] = 33f;
        Assert.False(TerrainPreparationRules.Ready(flat, 32f));
        Assert.Equal(53, TerrainPreparationRules.Prepared(flat, 32f));
    }

    [Fact]
    public void CoverageRulesNeedCoveredWeightAndBounds()
    {
        Assert.True(BodyCoverageRules.EddaCovered(0f, 1f, 0f, new[] { W("Spine", 0.5f), W("Hips", 0.5f) }));
        Assert.False(BodyCoverageRules.EddaCovered(0f, 1f, 0f, new[] { W("Spine", 0.99f), W("LeftArm", 0.01f) }));
        Assert.False(BodyCoverageRules.EddaCovered(0f, 1f, 0f, new KeyValuePair<string, float>[0]));
        Assert.False(BodyCoverageRules.EddaCovered(0.27f, 1f, 0f, new[] { W("Spine", 1f) }));
        Assert.False(BodyCoverageRules.EddaCovered(0f, float.NaN, 0f, new[] { W("Spine", 1f) }));
        Assert.True(YrsaCoverageRules.Clothes(0.28f, 1.46f, 0f, new[] { W("Spine", 1f), W("LeftArm", 0f) }));
        Assert.False(YrsaCoverageRules.Clothes(0f, 1f, 0f, new[] { W("Spine", 0.9f), W("Head", 0.1f) }));
        Assert.False(YrsaCoverageRules.Clothes(0f, 1f, 0f, new[] { W("Spine", 0.98f) }));
    }

    [Fact]
    public void FootCoverageKeepsToOneSideAndGroundBand()
    {
        bool Foot(float y, string side, params KeyValuePair<string, float>[] w) =>
            YrsaCoverageRules.Foot(0f, y, 0f, w, side, -1f, 1f, -1f, 1f, -1f, 1f);
        Assert.True(Foot(0.1f, "Left", W("LeftFoot", 0.5f), W("LeftToeBase", 0.5f)));
        Assert.False(Foot(0.1f, "Left", W("RightFoot", 1f)));
        Assert.False(Foot(0.1f, "left", W("leftFoot", 1f)));
        Assert.False(Foot(0.29f, "Right", W("RightFoot", 1f)));
        Assert.False(YrsaCoverageRules.Foot(0f, 0.1f, 0f, new[] { W("LeftFoot", 1f) }, "Left", float.NaN, 1f, -1f, 1f, -1f, 1f));
    }
}
