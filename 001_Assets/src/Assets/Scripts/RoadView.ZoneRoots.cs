/*
 * Manages per-zone root objects and the debris that flies off the road. NewZone parents each zone
 * root under the world and records its start and length, which Suppressed then reads to block
 * placement around active zones. ClearZones destroys the roots and drops the tunnel, gate,
 * crossing and train references built inside them. UpdateDebris moves debris each frame, placed
 * relative to the distance D.
 */
using UnityEngine;

namespace SonDurak
{
    public partial class RoadView : MonoBehaviour
    {
        void UpdateDebris(float D)
        {
            float dt = Time.deltaTime;
            // Iterates backward so RemoveAt does not skip the next entry.
            for (int i = debris.Count - 1; i >= 0; i--)
            {
                Debris d = debris[i];
                d.life -= dt;
                if (d.life <= 0f || d.t == null) { if (d.t != null) Destroy(d.t.gameObject); debris.RemoveAt(i); continue; }
                d.v.y -= 9.8f * dt;
                d.x += d.v.x * dt; d.y += d.v.y * dt; d.abs += d.v.z * dt;
                // Ground bounce at -0.65: velocity is scaled by 0.45, then vertical speed flips to
                // 30% of that, so falling at 4 becomes rising at 0.54.
                if (d.y < -0.65f) { d.y = -0.65f; d.v *= 0.45f; d.v.y = Mathf.Abs(d.v.y) * 0.30f; d.spin *= 0.5f; }
                // Local z is the debris's absolute distance minus D, so it stays at its spot on
                // the road as D grows.
                d.t.localPosition = new Vector3(d.x, d.y, d.abs - D);
                d.t.Rotate(d.spin * dt);
            }
        }

        public Transform ZoneRoot(Zone z) { return zoneRoots[(int)z]; }

        /// <summary>
        /// True when abs lies in a blocked window: arc zone from start-6 to end+6, gap within 18 of
        /// its start, trees from start-70 to start+60 (tree objects only on side 0).
        /// </summary>
        bool Suppressed(float abs, int side, bool tree = false)
        {
            if (RoadEventBlocks(abs, side)) return true;
            if (ForkBlocks(abs, side)) return true;
            if (zoneRoots[(int)Zone.Arc] != null && abs > zoneStart[(int)Zone.Arc] - 6f &&
                abs < zoneStart[(int)Zone.Arc] + zoneLen[(int)Zone.Arc] + 6f) return true;
            if (zoneRoots[(int)Zone.Gap] != null && abs > zoneStart[(int)Zone.Gap] - 18f &&
                abs < zoneStart[(int)Zone.Gap] + 18f) return true;
            if (zoneRoots[(int)Zone.Trees] != null && abs > zoneStart[(int)Zone.Trees] - 70f &&
                abs < zoneStart[(int)Zone.Trees] + 60f && (!tree || side == 0)) return true;
            return false;
        }

        void ClearZones()
        {
            for (int i = 0; i < zoneRoots.Length; i++)
            {
                if (zoneRoots[i] != null) Destroy(zoneRoots[i].gameObject);
                // A null root is what Suppressed treats as an absent zone.
                zoneRoots[i] = null;
            }
            tunnelLights.Clear();
            tunnelFixtures.Clear();
            tunnelFixtureZ.Clear();
            gatePanel = null; gateLights = null;
            CrossingTrain = null; CrossingArms = null; CrossingLamps = null; CrossingLights = null; CrossingBell = null;
            TrainWindowSpots = null;
        }

        Transform NewZone(Zone z, float start, float len)
        {
            var go = new GameObject("Bolge_" + z);
            var t = go.transform;
            t.SetParent(world, false);
            zoneRoots[(int)z] = t;
            zoneStart[(int)z] = start;
            zoneLen[(int)z] = len;
            return t;
        }

        TextMesh Label(Transform parent, string name, string text, Vector3 pos, float size, Color color, float yRot = 0f)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(0f, yRot, 0f);
            var tm = go.AddComponent<TextMesh>();
            tm.font = font;
            // The renderer needs the font's material to draw its glyphs.
            tm.GetComponent<MeshRenderer>().sharedMaterial = font.material;
            tm.text = text;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.characterSize = size;
            tm.fontSize = 48;
            tm.color = color;
            return tm;
        }
    }
}
