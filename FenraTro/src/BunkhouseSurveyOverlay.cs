using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace FenraTro;

/// <summary>
/// Shows final grade underfoot while the hoe board is in use. The anchor and
/// distorted-square shape are identical on every client; only the equipped
/// player's world points are projected locally into a whole-lot UI group.
/// </summary>
internal sealed class BunkhouseSurveyOverlay
{
    private GameObject group;
    private readonly Text[] marks = new Text[TerrainPreparationRules.SampleCount];
    private Text readout;
    private readonly float[] heights = new float[TerrainPreparationRules.SampleCount];
    private readonly Vector3[] points = new Vector3[TerrainPreparationRules.SampleCount];
    private readonly bool[] obscured = new bool[TerrainPreparationRules.SampleCount];
    private readonly string[] symbols = new string[TerrainPreparationRules.SampleCount];
    private readonly Color[] colors = new Color[TerrainPreparationRules.SampleCount];
    private ItemDrop.ItemData tool;
    private bool measured;
    private string overview;
    private Vector3 anchor;
    private float target;
    private float nextSightCheck;
    private static readonly int PlaceMask = LayerMask.GetMask(
        "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");

    /// <summary>
    /// Sample while the player stands within the normal prompt distance, then
    /// retain that grid. Test-only, so public zones still match the stock UI.
    /// </summary>
    internal void Measure(Player player)
    {
        // Cleared first so that every early return below leaves Draw hiding the grid rather than
        // showing a stale one.
        measured = false;
        StorySnapshot view = StoryNetwork.View;
        // Requires the test world and a snapshot from the world actually loaded, so a grade sent
        // for another world is never drawn.
        if (!Plugin.TestWorld || view?.World != ZNet.instance.GetWorldUID()
            || !view.BunkhouseGrade.HasValue || ZoneSystem.instance == null) return;
        target = view.BunkhouseGrade.Value;
        StorySite site = view.Sites?.FirstOrDefault(s => s.Id == "b04");
        if (site == null || !TerrainPreparationRules.IsPrepared(target, target)) return;
        anchor = new Vector3(site.X, site.Y, site.Z);
        Vector3 feet = player.transform.position;
        // Squared 3D distance, so height difference also counts toward the 18 m limit.
        if ((anchor - feet).sqrMagnitude > 18f * 18f) return;
        // A hoe is practical and visibly situational; binding is reevaluated
        // every frame, so stowing it or unequipping by any means hides the map.
        tool = player.GetInventory().GetAllItems().FirstOrDefault(item =>
            player.IsItemEquiped(item) && (item.m_shared.m_skillType == Skills.SkillType.Pickaxes
            || item.m_dropPrefab != null && item.m_dropPrefab.name == "Hoe"));
        // Any failed height sample or missing ground under the player abandons the whole grid.
        if (tool == null || !TerrainPreparation.Measure(anchor, heights)
            || !ZoneSystem.instance.GetGroundHeight(feet, out float underfoot)) return;
        overview = "Bunkhouse   Target " + Metres(target)
            + " m   ·   Ground underfoot " + Metres(underfoot) + " m";
        for (int i = 0; i < points.Length; i++)
        {
            Vector3 p = TerrainPreparation.SamplePosition(anchor, i);
            // Lifting the mark 0.12 m makes the sight linecast in Draw end just above the ground
            // rather than on it.
            p.y = heights[i] + 0.12f;
            points[i] = p;
            // Level is tested first, so a sample within tolerance shows a dot even when slightly
            // below target.
            bool level = TerrainPreparationRules.IsPrepared(heights[i], target);
            bool raise = heights[i] < target;
            symbols[i] = level ? "•" : raise ? "+" : "−";
            colors[i] = level ? new Color(0.66f, 0.88f, 0.69f)
                : raise ? new Color(0.57f, 0.86f, 1f) : new Color(1f, 0.72f, 0.43f);
        }
        measured = true;
    }

    /// <summary>
    /// Invariant culture keeps '.' as the separator on every locale, e.g. 31.46 becomes "31.5".
    /// </summary>
    private static string Metres(float value) =>
        value.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>Draw the measured grid over the whole HUD camera. Call once per HUD frame.</summary>
    internal void Draw(Transform canvas, Player player, bool visible)
    {
        StorySnapshot view = StoryNetwork.View;
        // Visibility is re-checked every frame against the stored tool, so unequipping hides the
        // grid without a new Measure.
        Camera camera = visible && measured && canvas != null && view != null
            && view.BunkhouseGrade.HasValue && view.World == ZNet.instance.GetWorldUID()
            && player.IsItemEquiped(tool) ? Utils.GetMainCamera() : null;
        // Hidden rather than destroyed, so the labels are reused when the grid shows again.
        if (camera == null) { if (group != null && group.activeSelf) group.SetActive(false); return; }
        if (group == null)
        {
            // A local transparent full-screen host, not a prefab widget:
            // this temporary HUD must not become world content.
            group = new GameObject("RB B04 grading survey", typeof(RectTransform));
            RectTransform rt = (RectTransform)group.transform;
            rt.SetParent(canvas, false);
            // Stretched over the whole canvas, so viewport fractions can serve directly as label
            // anchors.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            for (int i = 0; i < marks.Length; i++) marks[i] = SurveyText(rt, 28, 38, Vector2.zero);
            readout = SurveyText(rt, 22, 760, new Vector2(0f, -125f));
        }
        group.SetActive(true);
        // One flag drives both the readout and the occlusion tests, so between samples both keep
        // their last results.
        bool sample = Time.unscaledTime >= nextSightCheck;
        if (sample)
        {
            // Mark and readout describe the same ray target. Holding a
            // deliberately coarse 5 Hz ray keeps UI and physics cheap.
            nextSightCheck = Time.unscaledTime + 0.2f;
            readout.text = AimHeight(camera, player);
        }
        for (int i = 0; i < marks.Length; i++)
        {
            Vector3 p = camera.WorldToViewportPoint(points[i]);
            // A positive z rules out points behind the camera, which would otherwise project into
            // the viewport mirrored.
            bool onScreen = p.z > 0f && p.x >= 0f && p.x <= 1f && p.y >= 0f && p.y <= 1f;
            Text label = marks[i];
            // Off-screen marks keep their old occlusion result, which may be up to 0.2 s stale
            // when they come back into view.
            if (onScreen && sample)
                obscured[i] = Physics.Linecast(camera.transform.position, points[i],
                    PlaceMask, QueryTriggerInteraction.Ignore);
            bool draw = onScreen && !obscured[i];
            if (label.gameObject.activeSelf != draw) label.gameObject.SetActive(draw);
            if (!draw) continue;
            Vector2 position = new(p.x, p.y);
            label.rectTransform.anchorMin = label.rectTransform.anchorMax = position;
            label.text = symbols[i];
            label.color = colors[i];
        }
    }

    private string AimHeight(Camera camera, Player player)
    {
        // Only a terrain hit within 50 m, within the player's placement reach and inside the
        // surveyed footprint adds an adjustment; anything else shows the overview alone.
        if (!Physics.Raycast(camera.transform.position, camera.transform.forward,
            out RaycastHit hit, 50f, PlaceMask, QueryTriggerInteraction.Ignore)
            || hit.collider.GetComponent<Heightmap>() == null
            || (hit.point - player.GetEyePoint()).sqrMagnitude
                >= player.m_maxPlaceDistance * player.m_maxPlaceDistance
            || !TerrainPreparationRules.Inside(hit.point.x - anchor.x, hit.point.z - anchor.z))
            return overview;
        if (TerrainPreparationRules.IsPrepared(hit.point.y, target))
            return overview + "   ·   Level";
        // For example, a hit at 30.2 with target 31.0 reads "Raise 0.8 m".
        string adjustment = hit.point.y < target ? "Raise " : "Lower ";
        return overview + "   ·   " + adjustment
            + Metres(Math.Abs(hit.point.y - target)) + " m";
    }

    private static Text SurveyText(Transform parent, int size, int width, Vector2 at)
    {
        Text text = SettlementUi.Label(parent, "", size, at, width, 42f, Color.white, TextAnchor.MiddleCenter);
        Outline outline = text.gameObject.AddComponent<Outline>();
        outline.effectColor = Color.black;
        outline.effectDistance = new Vector2(1.5f, -1.5f);
        return text;
    }
}
