/*
 * Flashes two orange point lights, which are children of this object, as hazard lights. Start
 * builds them switched off; Update works out each frame from the bus and episode singletons
 * whether they should be lit, and blinks them half a second on and half a second off.
 */
using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// Otobüsün dışındaki dörtlü ışıklar: otobüs arızalı ya da finalde dururken
    /// yanıp söner.
    /// </summary>
    public class OutsideView : MonoBehaviour
    {
        Light[] hazard;

        void Start()
        {
            hazard = new Light[2];
            for (int i = 0; i < 2; i++)
            {
                var l = new GameObject("Dortlu").AddComponent<Light>();
                l.transform.SetParent(transform, false);
                // Index 0 is placed at (-1.5, 0.2, 6.3) and index 1 at (1.5, 0.2, -6.3), so the
                // two lights sit on diagonally opposite corners.
                l.transform.position = new Vector3(i == 0 ? -1.5f : 1.5f, 0.2f, i == 0 ? 6.3f : -6.3f);
                l.type = LightType.Point;
                l.range = 5;
                l.intensity = 1.6f;
                l.color = new Color(1f, 0.55f, 0.1f);
                l.shadows = LightShadows.None;
                l.enabled = false;
                hazard[i] = l;
            }
        }

        void Update()
        {
            var bus = BusState.Instance;
            var dir = EpisodeDirector.Instance;
            // && binds tighter than ||, so the reason is a flat tire, or the finale at stage 2 or
            // later. The last term blinks: at Time.time 12.3 the remainder 0.3 is lit, and at 12.7
            // it is dark.
            bool on = bus != null && bus.IsSpawned
                      && bus.CurrentPhase == GamePhase.Driving
                      && bus.Speed.Value < 0.3f
                      && dir != null && dir.IsSpawned
                      && (dir.TireFlat.Value || dir.CurrentType == EpisodeType.Finale
                                             && dir.Stage.Value >= 2)
                      && Mathf.Repeat(Time.time, 1f) < 0.5f;
            if (hazard == null) return;
            // Enabled is written only when it differs from the wanted state.
            foreach (var l in hazard) if (l != null && l.enabled != on) l.enabled = on;
        }
    }
}
