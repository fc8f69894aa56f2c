/*
 * Shows a collectible note only while the networked bus state allows it: the night is 1 to 4, the
 * note is untaken, the phase is Driving, this object's spot is that night's note spot, and for a
 * stop board the stop also matches. The static Visible check is shared by Update, which toggles
 * the paper visual and trigger collider, and by Prompt, which gives text only while visible. Using
 * the note calls TakeNoteRpc on the shared bus state, and once NoteTaken is true, Visible is false
 * for every note. Create builds the object in code and fills the private visual and collider
 * fields.
 */
using UnityEngine;
using Unity.Netcode;

namespace SonDurak
{
    /// <summary>
    /// Kemal Usta'nın otobüse bıraktığı notlar. Not bu gecenin yeri burasıysa (Campaign.NoteWhere),
    /// durak panosunda ise doğru duraktaysa ve henüz alınmadıysa görünür; aksi halde kendini gizler.
    /// </summary>
    public class StoryNote : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Compared with Campaign.NoteWhere for the current night.
        /// </summary>
        public Campaign.NoteSpot spot;
        /// <summary>
        /// Only compared with Campaign.NoteStop when spot is StopBoard; for other spots it is
        /// ignored.
        /// </summary>
        public int stop = -1;
        private GameObject visual;
        private Collider col;
        /// <summary>
        /// Starts true to match a freshly built, active visual, so the first Update that finds the
        /// note not visible hides it.
        /// </summary>
        private bool shown = true;

        /// <summary>
        /// Returns false while the bus state is missing or unspawned, so notes stay hidden before
        /// the network session starts.
        /// </summary>
        public static bool Visible(Campaign.NoteSpot spot, int stop)
        {
            var bs = BusState.Instance;
            if (bs == null || !bs.IsSpawned) return false;
            int n = bs.Night.Value;
            if (n < 1 || n > 4 || bs.NoteTaken.Value || bs.CurrentPhase != GamePhase.Driving) return false;
            if (Campaign.NoteWhere(n) != spot) return false;
            if (spot == Campaign.NoteSpot.StopBoard && Campaign.NoteStop(n) != stop) return false;
            return true;
        }

        private void Update()
        {
            bool v = Visible(spot, stop);
            // Acts only when visibility changes, so SetActive and the collider toggle run once per
            // change rather than every frame.
            if (v == shown) return;
            shown = v;
            // The null checks let a StoryNote that Create did not build still track visibility
            // without touching objects.
            if (visual != null) visual.SetActive(v);
            if (col != null) col.enabled = v;
        }

        public string Prompt(PlayerController p)
            => Visible(spot, stop) ? "Buruşuk, sararmış bir kâğıt\n[E basılı tut] Al ve oku" : "";

        public float HoldDuration(PlayerController p) => 0.8f;

        public void RequestUse(PlayerController p, int action)
        {
            // Only action 0 takes the note, and only while the bus state is spawned; this method
            // does not check Visible.
            if (action == 0 && BusState.Instance != null && BusState.Instance.IsSpawned)
                BusState.Instance.TakeNoteRpc();
        }

        public static StoryNote Create(Transform parent, Vector3 localPos, Campaign.NoteSpot spot, int stop, float yRot, bool flat)
        {
            var root = new GameObject("KemalUstaNotu");
            root.transform.SetParent(parent, false);
            root.transform.localPosition = localPos;
            root.transform.localRotation = Quaternion.Euler(0f, yRot, 0f);

            var col = root.AddComponent<BoxCollider>();
            col.isTrigger = true;
            // Flat notes get a wide, low trigger, upright ones a taller, narrower box.
            col.size = flat ? new Vector3(0.45f, 0.25f, 0.45f) : new Vector3(0.3f, 0.4f, 0.3f);

            var note = root.AddComponent<StoryNote>();
            note.spot = spot;
            note.stop = stop;
            note.col = col;

            var v = new GameObject("Kagit").transform;
            v.SetParent(root.transform, false);
            // The 90° X rotation lays the paper flat; the 17° Z turn sets it at a slight angle.
            if (flat) v.localRotation = Quaternion.Euler(90f, 0f, 17f); // yatay buruşuk, hafif yamuk

            var paper = MatLib.Get(new Color(0.86f, 0.8f, 0.6f), 0.18f);
            var ink = MatLib.Get(new Color(0.12f, 0.1f, 0.12f));
            MatLib.VisualMat(PrimitiveType.Cube, v, Vector3.zero,
                new Vector3(0.17f, 0.23f, 0.004f), paper, "Kagit")
                .GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            for (int i = 0; i < 6; i++) // altı satır yazı
            {
                // Widths cycle 0.12, 0.10, 0.08 over every three lines; the x offset of -0.065 +
                // w/2 puts each line's left edge at -0.065.
                float w = 0.12f - (i % 3) * 0.02f;
                MatLib.VisualMat(PrimitiveType.Cube, v,
                    new Vector3(-0.065f + w * 0.5f, 0.08f - i * 0.03f, -0.003f),
                    new Vector3(w, 0.006f, 0.002f), ink, "Yazi");
            }
            // kâğıt kenarı kıvrık — yukarı doğru açılmış köşe
            var fold = MatLib.VisualMat(PrimitiveType.Cube, v, new Vector3(0.07f, -0.1f, -0.006f),
                new Vector3(0.05f, 0.05f, 0.003f), paper, "Kose");
            fold.transform.localRotation = Quaternion.Euler(0f, 30f, 45f);

            note.visual = v.gameObject;
            // Matches the active visual just built, so Update only changes things when Visible
            // disagrees.
            note.shown = true;
            return note;
        }
    }
}
