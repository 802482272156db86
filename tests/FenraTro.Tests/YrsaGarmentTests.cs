/*
 * Tests the mantle cosmetic and the garment fitting lab on Yrsa in the lab world. Start writes the
 * plugin config file before the lab starts, so each test picks its own settings, then places the
 * banner at 150 0 and runs setup. Lab actions take several frames, so Finish starts one and polls
 * a status action. FittingFolder writes the folder the fitting lab reads: generated garment JSON
 * files, a texture, and a manifest listing each file with its SHA-256, which the last test breaks
 * by appending to a file.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Host;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static TestGame;

// J13: Yrsa's mantle and the fitting lab in the B04 prototype world.
[Collection("host")]
public class YrsaGarmentTests
{
    private static GameHost Start(TestGame game, string cfg = "")
    {
        File.WriteAllText(game.Config("zalmevex.fenratro.cfg"), cfg);
        var host = game.StartLab();
        host.Run("place vnpc_settlement_banner 150 0");
        host.Run("rb_guild setup");
        host.Wait(1f);
        return host;
    }


    // A lab action runs over frames; its result is polled.
    private static JToken Finish(GameHost host, string action, string poll = "yrsa-fit-result")
    {
        Guild(host, action);
        // Polling stops when running turns false or after 40 half-second waits, 20 seconds in all;
        // the result is read once more either way, so a timed-out action returns its still-running
        // status.
        for (int i = 0; i < 40 && (bool)Guild(host, poll)["running"]; i++) host.Wait(0.5f);
        return Guild(host, poll);
    }

    [Fact]
    public void MantleBindsToYrsaAndFollowsTheWalkingClip()
    {
        using var game = new TestGame();
        var host = Start(game, "[Cosmetics]\nEnableYrsaMantle = true\n");
        var mantle = Guild(host, "yrsa-skin-status")["cosmetic"]["instances"].Single();
        // The mantle instance must have 692 triangles, 1284 vertices and four bones.
        Assert.Equal((692, 1284, 4), ((int)mantle["triangles"], (int)mantle["vertices"], ((JArray)mantle["bones"]).Count));
        var poses = Finish(host, "yrsa-skin-poses", "yrsa-skin-pose-status");
        Assert.True((bool)poses["ok"]);
        Assert.Equal(4, ((JArray)poses["passed"]).Count);
        // The third snapshot must differ from idle by more than 0.001, so the mantle moves with
        // the walking clip.
        Assert.True((float)poses["snapshots"][2]["maxChangeFromIdle"] > .001f);
        // Off reports disabled at once, but the instance is gone only after a one-second wait; On
        // brings back exactly one.
        Assert.False((bool)Guild(host, "yrsa-skin-off")["enabled"]);
        host.Wait(1f);
        Assert.Empty(Guild(host, "yrsa-skin-status")["cosmetic"]["instances"]);
        Assert.Single(Guild(host, "yrsa-skin-on")["instances"]);
        Assert.True(File.Exists((string)Guild(host, "yrsa-skin-export")["file"]));
    }

    [Fact]
    public void FittingLabFitsTheFolderOnYrsaAndRefusesABadHash()
    {
        using var game = new TestGame();
        string folder = game.Config("FenraTro", "Fitting", "N03", "manifest.json");
        // The folder is written before the lab starts; the manifest.json path is only used for its
        // directory.
        FittingFolder.Write(Path.GetDirectoryName(folder));
        var host = Start(game);
        Assert.True((bool)Finish(host, "yrsa-fit-boots")["ok"]);
        var status = Guild(host, "yrsa-fit-status");
        // There are four garments: the three from the wardrobe file and the boots.
        Assert.Equal(4, ((JArray)status["garments"]).Count);
        var poses = Finish(host, "yrsa-fit-poses");
        Assert.True((bool)poses["ok"], poses.ToString());
        Assert.Contains(poses["snapshots"], s => (string)s["pose"] == "axe" && ((string)s["clips"][0]["name"]).Contains("Axe"));
        Assert.All(Guild(host, "yrsa-fit-ground")["samples"], s => Assert.True((bool)s["hit"]));
        Assert.True((bool)Finish(host, "yrsa-fit-foot-review")["ok"]);
        Assert.True((int)Finish(host, "yrsa-fit-foot-mask")["status"]["mask"]["removedTriangles"] > 0);
        Assert.True((bool)Finish(host, "yrsa-fit-restore")["restoredNativeReferences"]);

        // One appended space changes the bytes of boots.json, so its hash no longer matches the
        // manifest and the garments action fails, naming that file.
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(folder), "boots.json"), " ");
        Assert.Equal("Fitting artifact hash differs: boots.json", (string)Finish(host, "yrsa-fit-garments")["error"]);
    }
}

// The user's fitting folder (config/FenraTro/Fitting/N03): placeholder garments with the counts the lab checks.
internal static class FittingFolder
{
    /// <summary>
    /// Garment makes triangles + 2 vertices, so triangle k can use vertices k, k + 1 and k + 2
    /// without leaving the array; 3148 triangles give 3150 vertices. Each vertex gets an upward
    /// normal, zero UV and its full weight on the one bone index that vertex returns.
    /// </summary>
    private static object Garment(string name, int triangles, string[] bones, Func<int, (float x, float y, float z, int bone)> vertex, string texture = null)
    {
        int n = triangles + 2;
        var v = Enumerable.Range(0, n).Select(vertex).ToArray();
        return new
        {
            schema = 1, kind = "original_skinned_garment_runtime", artID = "N03", name, triangles, boneNames = bones,
            positions = v.SelectMany(p => new[] { p.x, p.y, p.z }), normals = v.SelectMany(p => new[] { 0f, 1f, 0f }), uv = v.SelectMany(p => new[] { 0f, 0f }),
            weights = v.SelectMany(p => new[] { 1f, 0f, 0f, 0f }), boneIndices = v.SelectMany(p => new[] { p.bone, 0, 0, 0 }),
            submeshes = new[] { new { material = 0, triangles = Enumerable.Range(0, triangles).SelectMany(k => new[] { k, k + 1, k + 2 }) } },
            materials = new[] { new { name = name + "_mat", texture, color = new[] { 0.5f, 0.4f, 0.3f, 1f } } },
            coordinateAdapter = new { version = 1, operation = "placeholder", sourceSha256 = new string('a', 64), prefabMatchesAdaptedRaw = false },
        };
    }

    private static object File(string dir, string name, byte[] bytes)
    {
        // The returned entry pairs the file name with the lower-case hex SHA-256 of exactly the
        // bytes written.
        System.IO.File.WriteAllBytes(Path.Combine(dir, name), bytes);
        return new { file = name, sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() };
    }

    /// <summary>
    /// Json serializes the value to UTF-8 and writes it through File, so its hash covers the
    /// serialized text.
    /// </summary>
    private static object Json(string dir, string name, object value) => File(dir, name, System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)));

    public static void Write(string dir)
    {
        Directory.CreateDirectory(dir);
        // Ring puts vertex k on a circle of radius 0.2 at angle 0.37k, on one of 50 levels rising
        // from height 0.6 in steps of 0.016, and cycles its bone through the five torso names.
        string[] torso = { "Hips", "Spine", "Spine1", "LeftUpLeg", "RightUpLeg" };
        (float, float, float, int) Ring(int k) => (0.2f * MathF.Cos(k * 0.37f), 0.6f + k % 50 * 0.016f, 0.2f * MathF.Sin(k * 0.37f), k % torso.Length);
        // Boots: alternate sides, four corners per level, levels from 2 cm under the sole to the 29 cm cuff.
        (float, float, float, int) Boot(int k)
        {
            // Tracing vertex 9: side 1, corner 0, level 1, so y = -0.01, z = -0.08 and x = 0.03.
            // Levels run up to 31, where y is 0.29.
            int side = k % 2, corner = k / 2 % 4; float y = -0.02f + k / 8 % 32 * 0.01f, z = (corner & 2) == 0 ? -0.08f : 0.2f;
            // Bone indices 0 to 2 and 3 to 5 follow the boots' bone list: toe for low front
            // vertices, foot below 0.15, leg above; vertex 9 gets 3 + 1, RightFoot.
            return ((side == 0 ? -1 : 1) * ((corner & 1) == 0 ? 0.03f : 0.17f), y, z, side * 3 + (y < 0.05f && z > 0 ? 2 : y < 0.15f ? 1 : 0));
        }
        // The texture is the mantle albedo embedded in the plugin assembly, copied into a byte
        // array so it can be written and hashed.
        var albedo = typeof(FenraTro.Plugin).Assembly.GetManifestResourceStream("FenraTro.YrsaMantleAlbedo.png");
        using var png = new MemoryStream(); albedo.CopyTo(png);
        var wardrobe = new
        {
            schema = 1, kind = "original_outfit", artID = "N03",
            garments = new[] { Garment("RB_N03_Tunic", 3148, torso, Ring, "albedo.png"), Garment("RB_N03_Trousers", 1888, torso, Ring), Garment("RB_N03_Overdress", 3144, torso, Ring) },
        };
        // The manifest is written last, after Json and File have written every file it lists and
        // produced each hash.
        var manifest = new
        {
            schema = 1, artID = "N03", sourceManifest = "N03_handoff_manifest_v16.json",
            wardrobe = Json(dir, "wardrobe.json", wardrobe),
            boots = Json(dir, "boots.json", Garment("RB_N03_Boots", 6712, new[] { "LeftLeg", "LeftFoot", "LeftToeBase", "RightLeg", "RightFoot", "RightToeBase" }, Boot)),
            textures = new[] { File(dir, "albedo.png", png.ToArray()) },
            adaptedGuideOrigins = new { Hips = new[] { 0f, 1f, 0f } },
        };
        System.IO.File.WriteAllText(Path.Combine(dir, "manifest.json"), JsonConvert.SerializeObject(manifest));
    }
}
