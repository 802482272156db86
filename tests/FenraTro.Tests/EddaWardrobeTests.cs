/*
 * Checks Edda's optional wardrobe in the lab world. The wardrobe is switched on through the plugin
 * config and given a trimmed copy of the embedded outfit as a tailoring candidate, and its state
 * is read back through rb_guild edda-wardrobe actions. The test follows one instance across a host
 * restart, steps it to the wrap layer, runs the longer checks to completion, and then turns the
 * wardrobe off.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Host;
using Newtonsoft.Json.Linq;
using Xunit;

// J14: Edda's three-layer wardrobe and its masked body in the B04 prototype world.
[Collection("host")]
public class EddaWardrobeTests
{
    /// <summary>
    /// Every action's reply is JSON, so callers index straight into it.
    /// </summary>
    private static JToken Run(GameHost host, string action) => JToken.Parse(host.Run("rb_guild edda-wardrobe-" + action));

    private static JToken Finish(GameHost host, string action)
    {
        Run(host, action);
        // Polls result at most 40 times, half a second apart, so a check that never finishes gives
        // up after about 20 seconds; the last result is returned either way.
        for (int i = 0; i < 40 && (bool)Run(host, "result")["running"]; i++) host.Wait(0.5f);
        return Run(host, "result");
    }

    [Fact]
    public void WardrobeMasksEddaLayersHerAndGivesBackHerNativeBody()
    {
        using var game = new TestGame();
        File.WriteAllText(game.Config("zalmevex.fenratro.cfg"), "[Cosmetics]\nEnableEddaWardrobe = true\n");
        // A tailored candidate: the embedded outfit less 24 underdress and 16 overdress triangles.
        var candidate = JObject.Parse(new StreamReader(typeof(FenraTro.Plugin).Assembly.GetManifestResourceStream("FenraTro.EddaWardrobe.json")).ReadToEnd());
        foreach (var (g, cut) in candidate["garments"].Zip(new[] { 24, 16, 0 }))
        {
            var tris = (JArray)g["submeshes"][0]["triangles"];
            // Triangles are stored as a flat index list with three entries each, so cutting 24
            // triangles removes 72 entries from the front. The count field is lowered to match.
            for (int k = 0; k < cut * 3; k++) tris.RemoveAt(0);
            g["triangles"] = (int)g["triangles"] - cut;
        }
        File.WriteAllText(game.Config("FenraTro", "edda-tailoring-candidate.private.json"), candidate.ToString());
        var host = game.StartLab();
        host.Run("place vnpc_settlement_banner 150 0");
        host.Run("rb_guild setup");
        host.Wait(1f);

        var outfit = Run(host, "status")["instances"].Single();
        // The live outfit still has the untouched embedded total. The candidate's total is 6568 -
        // 24 - 16 = 6528, which is what 2256 + 2404 + 1868 adds up to later.
        Assert.Equal(6568, outfit["garments"].Sum(g => (int)g["triangles"]));
        Assert.True((int)outfit["mask"]["removedTriangles"] > 0 && (bool)outfit["mask"]["sharedNativeMeshUnmodified"] && (bool)outfit["mask"]["actualMaskInstalled"]);
        // Left on over a restart (the visuals' once-a-second timer due, as in a new process), it binds to her own body again.
        AccessTools.Field(AccessTools.TypeByName("FenraTro.NpcVisuals"), "next").SetValue(null, 0f);
        host = game.StartLab();
        host.Wait(2f);
        var restarted = Run(host, "status");
        Assert.False((bool)restarted["failed"], restarted.ToString());
        Assert.True((bool)Assert.Single(restarted["instances"])["mask"]["actualMaskInstalled"]);
        // Layer 4 is the wrap alone: the body goes back to its native mesh.
        var wrap = Run(host, "wrap")["instances"][0];
        Assert.Equal(new[] { false, false, true }, wrap["garments"].Select(g => (bool)g["active"]));
        Assert.False((bool)wrap["mask"]["applied"]);
        Run(host, "all");
        Assert.True((bool)Finish(host, "equipment")["ok"]);
        Assert.True((bool)Finish(host, "lifecycle")["ok"]);
        Assert.True((bool)Finish(host, "poses")["ok"]);
        var tailored = Finish(host, "candidate");
        Assert.True((bool)tailored["ok"], tailored.ToString());
        Assert.Equal(new[] { 2256, 2404, 1868 }, tailored["wardrobe"]["instances"][0]["garments"].Select(g => (int)g["triangles"]));

        // Turning the wardrobe off reports bodyfem as the mesh in use, and half a second later no
        // instance is left.
        Assert.Equal("bodyfem", (string)Run(host, "off")["instances"][0]["mask"]["actualMesh"]);
        host.Wait(0.5f);
        Assert.Empty(Run(host, "status")["instances"]);
    }
}
