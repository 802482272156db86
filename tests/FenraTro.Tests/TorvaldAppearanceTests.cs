/*
 * Sets up the settlement near Torvald and reads his NPC's renderer listing to check which parts
 * show: native hair, beard and body off; fitted face, markings, cap and boots on. It then checks
 * how a helmet, a chest piece and a new beard change the head.
 */
using System.Linq;
using TravsServerNPCs.Npc;
using UnityEngine;
using Xunit;

[Collection("host")]
public class TorvaldAppearanceTests
{
    [Fact]
    public void TorvaldWearsHisFittedFaceHidesNativeGroomAndStandsOnTheGround()
    {
        using var game = new TestGame();
        var host = game.Start();
        host.Run("goto rb_torvald");
        host.Run("place vnpc_settlement_banner");
        Assert.Contains("Boughhaven is ready", host.Run("rb_guild setup"));
        host.Wait(2f);
        // Line reruns the listing on every call and needs exactly one line naming the part, so
        // each check reads the current state.
        string Line(string name) => host.Run("renderers rb_torvald").Split('\n').Single(l => l.Contains(name));
        Assert.Contains(" off ", Line("/Hair1/model"));
        Assert.Contains(" off ", Line("/Beard1/model"));
        Assert.Contains("Visual/body off ", Line("Visual/body "));
        Assert.Contains(" on ", Line("RB_W02 face"));
        Assert.Contains(" on ", Line("RB_W02 markings"));
        Assert.Contains(" on ", Line("RB_W02_WorkCap"));
        // Idling on the flat ground (y 32), the boot soles (5 mm into it at rest) settle 1 mm above it.
        Assert.EndsWith("low=32.001", Line("RB_W02_LeftBoot"));
        Assert.EndsWith("low=32.001", Line("RB_W02_RightBoot"));

        var equipment = Object.FindObjectsByType<NpcComponent>(FindObjectsSortMode.None).Single(n => n.ProfileId == "rb_torvald").GetComponentInChildren<VisEquipment>();
        // Equipment is changed directly on the NPC's VisEquipment, and the half-second waits come
        // before the listing is read again.
        equipment.SetHelmetItem("HelmetLeather".GetStableHashCode());
        host.Wait(0.5f);
        Assert.Contains(" off ", Line("RB_W02_WorkCap"));
        equipment.SetChestItem("ArmorLeatherChest".GetStableHashCode());
        equipment.SetHairItem("Beard1".GetStableHashCode());
        host.Wait(0.5f);
        // A new hair instance is hidden too; only the helmet shows on the head socket.
        Assert.Contains(" off ", Line("RB_W02_WorkCap"));
        // Three renderers hang under the helmet socket, and only those of the leather helmet may
        // be on.
        string[] head = host.Run("renderers rb_torvald").Split('\n').Where(l => l.Contains("Helmet_attach/")).ToArray();
        Assert.Equal(3, head.Length);
        Assert.All(head, l => Assert.Contains(l.Contains("/HelmetLeather/") ? " on " : " off ", l));
        Assert.Empty(host.Errors);
    }
}
