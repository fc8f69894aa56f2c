using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// Bölümlerin ortak hesapları: yol koordinatından otobüs koordinatına çeviri, oyuncunun
    /// bakışı ve feneri, otobüs ışıkları, uzun far ve tuz.
    /// Otobüs dünyanın merkezinde durur; yol (mesafe, yanal x) otobüse göre kayar.
    /// </summary>
    public static class EpisodeUtil
    {
        /// <summary>Farların otobüse göre yeri (BusBuilder: ön tampon).</summary>
        static readonly Vector3 HeadlightPos = new Vector3(0f, 0f, 6.45f);

        /// <summary>Sunucu: yol noktasının otobüse göre konumu (BusState mesafesi ve şeridi).</summary>
        public static Vector3 RoadToBusServer(float absD, float roadX, float y)
        {
            var bus = BusState.Instance;
            float d = bus != null ? bus.Distance.Value : 0f;
            float x = bus != null ? bus.BusX.Value : 0f;
            return new Vector3(roadX - x, y, absD - d);
        }

        /// <summary>İstemci: yol noktasının ekrandaki (yumuşatılmış) konumu; RoadView yoksa sunucu değerleri.</summary>
        public static Vector3 RoadToBus(float absD, float roadX, float y)
        {
            var rv = RoadView.Instance;
            if (rv == null) return RoadToBusServer(absD, roadX, y);
            return new Vector3(roadX - rv.SmoothBusX, y, absD - rv.SmoothDistance);
        }

        static Vector3 Eye(PlayerController p)
            => p.Head != null ? p.Head.position : p.transform.position + Vector3.up * 1.6f;

        static Vector3 LookDir(PlayerController p)
            => Quaternion.Euler(p.HeadPitch.Value, p.transform.eulerAngles.y, 0f) * Vector3.forward;

        /// <summary>Canlı oyuncu, kafasından bakışı (yön + eğim) ile noktayı maxDist içinde, maxAngle derecelik koni içinde görüyor mu.</summary>
        public static bool Sees(PlayerController p, Vector3 point, float maxAngle, float maxDist)
        {
            if (p == null || p.IsDead) return false;
            Vector3 to = point - Eye(p);
            float d = to.magnitude;
            if (d > maxDist) return false;
            if (d < 0.05f) return true;
            return Vector3.Angle(LookDir(p), to) <= maxAngle;
        }

        /// <summary>Feneri açık ve noktaya tutuyor mu (menzil içinde, koni içinde).</summary>
        public static bool Lights(PlayerController p, Vector3 point, float maxAngle, float range)
            => p != null && p.FlashOn.Value && Sees(p, point, maxAngle, range);

        static bool PowerOut
        {
            get
            {
                var d = EpisodeDirector.Instance;
                return d != null && d.IsSpawned && d.PowerOut.Value;
            }
        }

        /// <summary>İç ışıklar açık ve akım var.</summary>
        public static bool BusLit()
        {
            var bus = BusState.Instance;
            return bus != null && bus.IsSpawned && bus.LightsOn.Value && !PowerOut;
        }

        /// <summary>Uzun far açık ve nokta farın önündeki hüzmede (menzil BusVisuals'taki gibi).</summary>
        public static bool HighBeamHits(Vector3 pos)
        {
            var bus = BusState.Instance;
            if (bus == null || !bus.IsSpawned || !bus.HighBeam.Value || PowerOut) return false;
            float range = bus.HasUpgrade(Upgrade.Headlights) ? 95f : 75f;
            Vector3 to = pos - HeadlightPos;
            to.y = 0f;
            if (to.z <= 0f || to.magnitude > range) return false;
            return Vector3.Angle(Vector3.forward, to) <= 26f;   // uzun farın koni açısı 52°
        }

        /// <summary>Yarıçap içinde tuz dökmüş canlı bir oyuncu; yoksa null.</summary>
        public static PlayerController SaltedNear(Vector3 pos, float radius)
        {
            foreach (var p in PlayerController.All)
            {
                if (p == null || !p.IsSpawned || !p.IsSalted) continue;
                var d = p.transform.position - pos; d.y = 0f;
                if (d.magnitude <= radius) return p;
            }
            return null;
        }
    }
}
