/*
 * Runs the sign readability self-test in the lab world and polls its status, then has the player
 * place and write a sign, to check that the stored text stays exactly as typed while only the
 * displayed widget text carries a color tag.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using static TestGame;

[Collection("host")]
public class SignReadabilityTests
{
    [Fact]
    public void SelftestPassesAndAPlayersSignKeepsItsStoredText()
    {
        using var game = new TestGame();
        var host = game.StartLab();
        host.Run("place vnpc_settlement_banner");
        host.Run("rb_guild setup");
        // This call only starts the self-test; three seconds later its status must show it
        // finished, ok, with four passed checks.
        Assert.Equal("""{"running":true}""", host.Run("rb_guild sign-readability-selftest"));
        host.Wait(3f);
        var status = Guild(host, "sign-readability-status");
        Assert.False((bool)status["running"]);
        Assert.True((bool)status["ok"], status.ToString());
        Assert.Equal(4, ((JArray)status["passed"]).Count);

        Player.m_localPlayer.GetInventory().AddItem("FineWood", 1, 1, 0, 0L, "");
        Player.m_localPlayer.GetInventory().AddItem("Coal", 1, 1, 0, 0L, "");
        Assert.StartsWith("Placed sign", host.Run("place sign"));
        host.Run("interact sign");
        host.Run("write Hello there");
        host.Wait(1f);
        Assert.StartsWith("\"Hello there\"", host.Run("look sign"));
        var sign = System.Array.Find(Object.FindObjectsByType<Sign>(FindObjectsSortMode.None), s => s.GetText() == "Hello there");
        Assert.NotNull(sign);
        // GetText returns the plain text, and the white color tag appears only in the widget.
        Assert.Equal("<color=white>Hello there", sign.m_textWidget.text);
    }
}
