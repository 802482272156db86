/*
 * Works out which story arrival speakers are standing near the local player and guides the player
 * to them. Refresh rebuilds the speaker list from the synced NPC list, but only in the test world
 * whose story state belongs to the current world. Each kept speaker is a listed arrival speaker
 * with a loaded instance within 30 m. Hint and Draw only read that list, so they reflect the last
 * Refresh. Hint turns the nearest speaker's offset into bearing text, and Draw floats up to two
 * name labels over speakers' heads, hiding any label that is off screen or blocked.
 */
namespace FenraTro;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Local resolved names for characters actually carrying the finale state.</summary>
internal sealed class ArrivalGuide
{
    /// <summary>
    /// Compared squared against sqrMagnitude, so the real limit is 900 (30 m squared) and no square
    /// root is taken.
    /// </summary>
    private const float Range = 30f;
    /// <summary>
    /// Anything on these layers between the camera and a speaker's head hides that speaker's label.
    /// </summary>
    private static readonly int SightMask = LayerMask.GetMask("terrain", "piece",
        "static_solid", "Default");

    private sealed class Speaker
    {
        internal string Name;
        internal Transform Actor;
    }

    /// <summary>
    /// Refresh does not cap this list, but Draw only gives labels to the first two entries.
    /// </summary>
    private readonly List<Speaker> speakers = new(2);
    /// <summary>
    /// Label slot i always follows speakers[i]. Labels are created on first need and then reused.
    /// </summary>
    private readonly Text[] labels = new Text[2];

    internal void Refresh(Player player)
    {
        // Cleared first so every early return leaves no speakers; Hint then returns "" and Draw
        // hides all labels.
        speakers.Clear();
        var story = StoryNetwork.View;
        if (!Plugin.TestWorld ||
            story?.World != ZNet.instance.GetWorldUID() ||
            story.ArrivalSpeakers is not { Length: > 0 } ||
            ZNetScene.instance == null) return;
        foreach (var info in NpcNetworkSync.ListedNpcs)
        {
            // Profile ids must match the story's speaker ids exactly (ordinal comparison).
            if (info == null ||
                !Array.Exists(story.ArrivalSpeakers,
                    id => string.Equals(id, info.ProfileId, StringComparison.Ordinal)))
                continue;
            // Speakers whose network object has no loaded instance here are skipped.
            var actor = ZNetScene.instance.FindInstance(
                new ZDOID(info.ZdoUser, info.ZdoId));
            if (actor == null ||
                (actor.transform.position - player.transform.position).sqrMagnitude >
                    Range * Range) continue;
            // "rpg_quartermaster" shows as "Edda", "rb_sigrid" as "Sigrid", and every other
            // matched speaker as "Torvald".
            var name = info.ProfileId == "rpg_quartermaster" ? "Edda" :
                info.ProfileId == "rb_sigrid" ? "Sigrid" : "Torvald";
            speakers.Add(new Speaker { Name = name, Actor = actor.transform });
        }
    }

    internal string Hint(Vector3 position, float? heading)
    {
        // Actors destroyed since the last Refresh compare equal to null in Unity, so they are
        // dropped before the nearest one is chosen.
        var speaker = speakers.Where(s => s.Actor != null)
            .OrderBy(s => (s.Actor.position - position).sqrMagnitude)
            .FirstOrDefault();
        if (speaker == null) return "";
        var delta = speaker.Actor.position - position;
        // Horizontal offsets (x, z) and height (y) are passed separately; heading may be null.
        return NotebookModel.SpeakerBearing(speaker.Name, delta.x, delta.z,
            delta.y, heading);
    }

    internal void Draw(Transform canvas, bool visible)
    {
        // The camera is fetched only when something could be drawn. A null camera makes the loop
        // hide every label.
        var camera = visible && speakers.Count > 0 ? Utils.GetMainCamera() : null;
        for (var i = 0; i < labels.Length; i++)
        {
            // Slots beyond the speaker count get null here and are hidden.
            var speaker = i < speakers.Count ? speakers[i] : null;
            var label = labels[i];
            if (camera == null || canvas == null || speaker?.Actor == null)
            {
                if (label != null) label.gameObject.SetActive(false);
                continue;
            }
            // The anchor point is 2.15 m above the actor's origin.
            var head = speaker.Actor.position + Vector3.up * 2.15f;
            var projected = camera.WorldToViewportPoint(head);
            // A viewport z of 0 or less means the point is behind the camera. x or y outside 0..1
            // means it is off screen.
            if (projected.z <= 0f || projected.x is < 0f or > 1f ||
                projected.y is < 0f or > 1f ||
                Physics.Linecast(camera.transform.position, head, SightMask,
                    QueryTriggerInteraction.Ignore))
            {
                if (label != null) label.gameObject.SetActive(false);
                continue;
            }
            if (label == null)
            {
                // Built once per slot, 150×34 with font size 23, then kept and repositioned on
                // later frames.
                label = SettlementUi.Label(canvas, "", 23, Vector2.zero, 150f, 34f,
                    new Color(1f, 0.91f, 0.58f), TextAnchor.MiddleCenter);
                label.gameObject.name = "RB arrival speaker";
                var outline = label.gameObject.AddComponent<Outline>();
                outline.effectColor = Color.black;
                outline.effectDistance = new Vector2(1.5f, -1.5f);
                labels[i] = label;
            }
            // Viewport coordinates and anchors both run 0..1. Pinning both anchors there with a
            // zero offset centres the label on the projected head.
            var anchor = new Vector2(projected.x, projected.y);
            label.rectTransform.anchorMin = label.rectTransform.anchorMax = anchor;
            label.rectTransform.anchoredPosition = Vector2.zero;
            label.text = speaker.Name;
            label.gameObject.SetActive(true);
        }
    }
}
