using System.Collections.Generic;
using System.Linq;

namespace FenraTro;

// Tells the local player when a page of the shared world story becomes complete. The first view
// of a world only sets the baseline, so loading a world announces nothing.
internal static class QuestProgressNotice
{
    static StorySnapshot seen; static long world; static HashSet<string> done;
    internal static void Tick()
    {
        var view = StoryNetwork.View;
        if (view?.Pages == null || ReferenceEquals(view, seen) || Player.m_localPlayer == null) return;
        var now = view.Pages.Where(p => p.Done).Select(p => p.Id).ToHashSet();
        if (done != null && world == view.World)
            foreach (var page in view.Pages.Where(p => p.Done && !done.Contains(p.Id)))
                Plugin.Say(Player.m_localPlayer, page.Name + " is complete. World story: " + view.Completed + " / 8.");
        seen = view; world = view.World; done = now;
    }
    internal static void Reset() { seen = null; world = 0; done = null; }
}
