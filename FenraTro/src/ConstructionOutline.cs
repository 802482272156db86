/*
 * Builds a dashed outline on the ground for whichever construction site the local player should
 * see, and holds the data and rules for construction projects. Refresh reads the story snapshot
 * and asks Select for a section id and a centre. It then rebuilds one dynamic mesh through its
 * local Edge helper and Quad, and skips the rebuild while nothing has changed, for up to three
 * seconds. Hide and Reset share the cached section, mesh, material and world id, and Reset runs
 * whenever the world id changes. The other types hold construction state, part costs, funding
 * order, migration and the bunkhouse resurvey check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FenraTro {
    /// <summary>
    /// Presentation only. Draws the survey boundary of the active project site as flat
    /// gold and blue dashes on the ground around the local player in test worlds.
    /// </summary>
    internal sealed class ConstructionOutline {
        static readonly Color32 Gold = new Color32(255, 198, 68, 255);
        static readonly Color32 Blue = new Color32(95, 221, 255, 255);
        GameObject root;
        Mesh mesh;
        Material material;
        /// <summary>
        /// These lists are cleared and reused on every rebuild; each quad adds four vertices, four
        /// colours and six triangle indices.
        /// </summary>
        readonly List<Vector3> vertices = new List<Vector3>(768);
        readonly List<int> triangles = new List<int>(1152);
        readonly List<Color32> colors = new List<Color32>(768);
        long world;
        /// <summary>
        /// The section and centre last drawn and the time of the next forced resample; setting
        /// shown to null makes the next Refresh rebuild.
        /// </summary>
        string shown; Vector3 previous; float resampleAt;
        internal string Caption {
            get {
                // Any section id not listed here, including null, gives a null caption.
                if (shown == "town_square") return "Town square   ·   Gold boundary   ·   Blue cart entrance";
                return shown == "b04" ? "Communal bunkhouse   ·   Survey boundary" :
                    shown == "yard" ? "Timber yard   ·   Survey boundary" :
                    shown == "b03" ? "Brokk’s trading post   ·   Survey boundary" :
                    shown == "b05" ? "Greenward lodge   ·   Survey boundary" : null;
            }
        }
        internal bool ReviewSquare { get; private set; }
        /// <summary>
        /// Clearing shown forces the next Refresh to rebuild even if the centre has not moved.
        /// </summary>
        internal void ToggleSquare() { ReviewSquare = !ReviewSquare; shown = null; }
        /// <summary>
        /// Rounds x and z to the nearest multiple of 2 and drops height, so (3.1, 5, -4.9) becomes
        /// (4, 0, -4).
        /// </summary>
        internal static Vector3 Snap(Vector3 at) {
            return new Vector3(Mathf.Round(at.x / 2f) * 2f, 0f, Mathf.Round(at.z / 2f) * 2f);
        }

        /// <summary>
        /// Returns null when no site has the id, and Near then reports false.
        /// </summary>
        static StorySite Site(StorySnapshot view, string id) { return Array.Find(view.Sites, s => s.Id == id); }
        static Vector3 Position(StorySite site) { return new Vector3(site.X, 0f, site.Z); }
        /// <summary>
        /// Distance is measured on the horizontal plane only.
        /// </summary>
        static bool Near(Vector3 at, StorySite site, float metres) { return site != null && Utils.DistanceXZ(at, Position(site)) <= metres; }
        /// <summary>
        /// A null BuiltProjects array counts as nothing built.
        /// </summary>
        static bool Built(StorySnapshot view, string project) {
            return Array.IndexOf(view.BuiltProjects ?? Array.Empty<string>(), project) >= 0;
        }
        internal static string Select(StorySnapshot view, Vector3 feet, bool review,
                Func<string, bool> active, out Vector3 centre) {
            centre = default(Vector3);
            if (view?.Sites == null) return null;
            StorySite square = Site(view, "town_square");
            // Covers the gap after arrivals are done but before any bunkhouse site exists.
            bool atWork = CampaignOffers.Done(view, "rb_01_arrivals") && !Built(view, "bunkhouse") && Site(view, "b04") == null;
            // Once this branch is entered, project sites are never considered, even when it
            // returns null.
            if (review || (!view.SquareOpen && (view.SquareOffered || view.SquareSurveyed || atWork))) {
                if (view.SquareSurveyed) {
                    // A missing town_square site also returns null here, because Near is false for
                    // null.
                    if (!Near(feet, square, 80f)) return null;
                    centre = Position(square);
                } else {
                    // Before a survey there is no fixed site, so the square follows the player's
                    // feet on a 2 m grid.
                    centre = Snap(feet);
                    /// A first Town Square footprint is valid only while the player is
                    /// already at their trial camp or that same camp's permanent bunkhouse.
                    if (!Near(centre, Site(view, "camp"), 100f) && !Near(centre, Site(view, "b04"), 60f)) return null;
                }
                return "town_square";
            }
            string id = null;
            // The checks run in order, so an active bunkhouse roof job wins over the yard, trading
            // post and greenward jobs.
            if (!Built(view, "bunkhouse") && (view.WorkingOnRoof || active("rb_02_roof"))) id = "b04";
            else if (!Built(view, "timber_yard") && active("rb_08_hearth")) id = "yard";
            else if (!Built(view, "trading_post") && active("rb_b03_trading_post")) id = "b03";
            else if (!Built(view, "greenward_station") && active("rb_b05_greenward_station")) id = "b05";
            if (id == null) return null;
            StorySite site = Site(view, id);
            if (!Near(feet, site, 80f)) return null;
            centre = Position(site);
            return id;
        }
        internal void Refresh(Player player) {
            StorySnapshot view = StoryNetwork.View;
            long id = ZNet.instance ? ZNet.instance.GetWorldUID() : 0;
            // Reset sets world to 0, so the new id is stored afterwards, and review mode is
            // dropped on a world change.
            if (world != id) { Reset(); world = id; }
            if (!player || player.IsDead() || !ZoneSystem.instance || !Plugin.TestWorld ||
                view == null || view.World != id) { Hide(); return; }
            // Walks an axis-aligned edge in 1 m steps from (x,z) toward (ex,ez), placing one dash
            // at each step's midpoint; every call below is axis-aligned, so s equals the edge
            // length.
            Vector3 centre; void Edge(int x,int z,int ex,int ez,Color32 color){
                int s=Math.Abs(ex-x)+Math.Abs(ez-z);
                Vector3 d=new Vector3(Math.Sign(ex-x),0,Math.Sign(ez-z)),n=new Vector3(-d.z,0,d.x);
                for(int i=0;i<s;i++){
                    Vector3 l=new Vector3(x,0,z)+d*(i+0.5f);
                    // Steps with no ground height are skipped, leaving a gap in the dashes.
                    if(!ZoneSystem.instance.GetGroundHeight(centre+l,out float y))continue;
                    // Vertices are local to root, which sits at y 0, so the world ground height
                    // lifted 0.24 m can be used directly.
                    Vector3 c=l+Vector3.up*(y+0.24f);
                    // A flat dash 0.66 m long and 0.24 m wide across the edge.
                    Quad(c-d*0.33f-n*0.12f,c-d*0.33f+n*0.12f,c+d*0.33f+n*0.12f,c+d*0.33f-n*0.12f,color);
                    // A vertical strip 0.22 m tall along the dash's centre line, so the dash stays
                    // visible from a low angle.
                    Quad(c-d*0.33f,c+d*0.33f,c+d*0.33f+Vector3.up*0.22f,c-d*0.33f+Vector3.up*0.22f,color);
                }
            }
            string section = Select(view, player.transform.position, ReviewSquare, CampaignOffers.Active, out centre);
            if (section == null) { Hide(); return; }
            // Rebuilds are skipped while the section and centre are unchanged, and at most every
            // three unscaled seconds terrain heights are sampled again.
            if (shown == section && previous == centre && Time.unscaledTime < resampleAt) return;
            shown = section; previous = centre; resampleAt = Time.unscaledTime + 3f;
            if (!root) {
                // Without the shader nothing is created, and clearing shown lets the next call try
                // again.
                Shader shader = Shader.Find("Sprites/Default"); if (!shader) { shown = null; return; }
                root = new GameObject("Boughhaven survey boundary");
                mesh = new Mesh { name = "Survey dashes" }; mesh.MarkDynamic();
                root.AddComponent<MeshFilter>().sharedMesh = mesh;
                material = new Material(shader); var renderer = root.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            vertices.Clear(); colors.Clear(); triangles.Clear(); root.transform.position = centre;
            if (section == "town_square") {
                int h = TownSquare.HalfSize, t = TownSquare.LaneHalf;
                int tip = -h - TownSquare.LaneDepth;
                // Three full gold sides, then the south side is drawn as two pieces that leave a
                // gap between -t and t.
                Edge(-h,-h,-h,h,Gold); Edge(-h,h,h,h,Gold); Edge(h,h,h,-h,Gold);
                Edge(h,-h,t,-h,Gold); Edge(-t,-h,-h,-h,Gold);
                // The blue lane runs south from the gap to the tip, which lies LaneDepth beyond
                // the south side.
                Edge(t,-h,t,tip,Blue); Edge(t,tip,-t,tip,Blue); Edge(-t,tip,-t,-h,Blue);
            } else {
                // Each footprint is a rectangle: b04 spans x -5..5 and z -9..9, so it gets 2·18 +
                // 2·10 = 56 dashes; b03 spans -4..6 and -7..7; b05 spans -7..7 and -8..8; the yard
                // spans -3..3 and -3..3.
                int west = section == "b04" ? -5 : section == "b03" ? -4 : section == "b05" ? -7 : -3;
                int east = section == "b03" ? 6 : -west;
                int half = section == "b04" ? 9 : section == "b05" ? 8 : section == "b03" ? 7 : 3;
                Edge(west,-half,west,half,Gold); Edge(west,half,east,half,Gold);
                Edge(east,half,east,-half,Gold); Edge(east,-half,west,-half,Gold);
            }
            mesh.Clear(); mesh.SetVertices(vertices); mesh.SetColors(colors); mesh.SetTriangles(triangles, 0);
            // If every ground sample failed, the outline stays hidden; otherwise this also
            // reactivates a root that Hide turned off.
            root.SetActive(vertices.Count > 0);
        }
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color32 color) {
            int s = vertices.Count; vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
            for(int i=0;i<4;i++) colors.Add(color);
            triangles.Add(s);triangles.Add(s+1);triangles.Add(s+2);triangles.Add(s);triangles.Add(s+2);triangles.Add(s+3);
        }
        /// <summary>
        /// Keeps the mesh and objects for reuse but forces a rebuild the next time a section is
        /// selected.
        /// </summary>
        void Hide() { if (root && root.activeSelf) root.SetActive(false); shown = null; }
        internal void Reset() {
            Hide(); ReviewSquare = false; world = 0;
            if (root) UnityEngine.Object.Destroy(root);
            if (mesh) UnityEngine.Object.Destroy(mesh);
            if (material) UnityEngine.Object.Destroy(material);
            root = null; mesh = null; material = null;
        }
    }
    /// <summary>
    /// Construction progress for one project; CanResurveyBunkhouse reads Placed, Pending and
    /// HearthFootings, and MayReview looks up HearthFootings by part id.
    /// </summary>
    public sealed class ConstructionState {
        public bool LegacyCompleted;
        public bool HasPlot;
        public bool Completed;
        public bool ServiceMoved;
        public bool RecruitReviewed;
        public bool NeedsGrading;
        public float GradeTarget;
        public float X, Y, Z;
        public string Problem;
        public string SignAuthor;
        public HashSet<string> Placed = new HashSet<string>();
        public List<string> Pending = new List<string>();
        public Dictionary<string, HearthFooting> HearthFootings = new Dictionary<string, HearthFooting>();
    }
    public sealed class HearthFooting {
        public bool AtRear;
        public int Top;
        public bool RepairPending;
        internal static readonly IReadOnlyDictionary<string, int> RearColumns = new Dictionary<string, int>
            { { "part_183", -3 }, { "part_185", -1 }, { "part_187", 1 }, { "part_189", 3 } };
        /// <summary>
        /// Buried only when the lowest ground is more than 0.5 above the centre: with a centre of
        /// 10, a ground height of 10.6 is buried but 10.5 is not.
        /// </summary>
        internal static bool IsBuried(float center, float lowestGround) { return lowestGround > center + 0.5f; }
        /// <summary>Review is allowed only when every missing part is a rear column with no footing or a pending repair.</summary>
        internal static bool MayReview(ConstructionState state, string[] missing) {
            // An empty missing list is never reviewable, and only the keys of RearColumns are
            // consulted.
            return missing.Length != 0 && missing.All(id =>
                RearColumns.ContainsKey(id) &&
                (!state.HearthFootings.TryGetValue(id, out HearthFooting foot) || foot.RepairPending));
        }
    }
    public sealed class ConstructionPart {
        public string id, prefab;
        public int stage;
        public int Wood, Stone, Coal, FineWood, BoneFragments, Bronze, LeatherScraps, Raspberry, Resin;
        public float x, y, z, yaw;
        /// <summary>
        /// Any resource name not matched here costs 0, so callers never fail on an unknown name.
        /// </summary>
        public int Cost(string resource) {
            switch (resource) {
                case "Wood": return Wood; case "Stone": return Stone; case "Coal": return Coal;
                case "FineWood": return FineWood; case "BoneFragments": return BoneFragments;
                case "Bronze": return Bronze; case "LeatherScraps": return LeatherScraps;
                case "Raspberry": return Raspberry; case "Resin": return Resin; default: return 0;
            }
        }
    }
    public sealed class ConstructionPlan {
        public string id; public int version; public List<ConstructionPart> pieces;
    }
    public static class ConstructionRules {
        public static readonly string[] Resources = { "Wood", "Stone", "Coal" };
        public static void Migrate(ChapterState town) {
            // Runs once: a chapter that already has B04 is left untouched.
            if (town.B04 != null) return;
            town.Contributions.TryGetValue("bunkhouse:Wood", out int wood);
            // For example, 45 bunkhouse wood marks the project legacy-complete, and that
            // contribution entry is then removed.
            bool legacy = wood >= 40 || StoryRules.Done(town.Story, "rb_02_roof");
            town.B04 = new ConstructionState { LegacyCompleted = legacy };
            if (legacy) town.Contributions.Remove("bunkhouse:Wood");
        }
        public static List<ConstructionPart> Funded(
            ChapterState town,
            IEnumerable<ConstructionPart> parts,
            string project = "bunkhouse",
            string[] resources = null) {
            string[] resourceVocabulary = resources ?? Resources;
            // The pool starts from the project's recorded contributions per resource, with 0 where
            // none are recorded; a repeated name in the vocabulary makes ToDictionary throw.
            var remaining = resourceVocabulary.ToDictionary(r => r, r =>
                town.Contributions.TryGetValue(project + ":" + r, out int v) ? v : 0);
            var funded = new List<ConstructionPart>();
            foreach (ConstructionPart part in parts) {
                // Funding stops at the first part the pool cannot cover. With 10 Wood and parts
                // costing 6, 6 and 2, only the first is funded, and the third is not funded even
                // though 4 Wood remain.
                if (resourceVocabulary.Any(r => remaining[r] < part.Cost(r))) break;
                foreach (string r in resourceVocabulary) remaining[r] -= part.Cost(r);
                funded.Add(part);
            }
            return funded;
        }
        public static int Paid(ChapterState town, string resource) {
            // Always reads the bunkhouse's contributions, whatever project is being funded.
            return town.Contributions.TryGetValue("bunkhouse:" + resource, out int v) ? v : 0;
        }
        /// <summary>
        /// The bunkhouse may be resurveyed only while it is unstarted: nothing placed,
        /// pending or footed, nothing paid, and no pending offer or transfer targets it.
        /// </summary>
        public static bool CanResurveyBunkhouse(ChapterState town) {
            // False when B04 has not been created yet; the paid check covers only Wood, Stone and
            // Coal, and only transfers that ContributionRules.Pending reports as pending block a
            // resurvey.
            ConstructionState b04=town.B04;
            return b04 != null && !b04.Completed && b04.Placed.Count == 0 &&
                b04.Pending.Count == 0 && b04.HearthFootings.Count == 0 &&
                !Resources.Any(resource => Paid(town, resource) > 0) &&
                town.Pending?.Target != "bunkhouse" && town.Pending?.Target != "project:bunkhouse" &&
                !town.Deposits.Transfers.Values.Any(t =>
                    t.Target == "bunkhouse" && ContributionRules.Pending(t));
        }
    }
}
