using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// Şoförün üstündeki kabin kamerası ve ekranı (BusBuilder: cctvCamera, cctvScreen, cctvLed).
    /// Birden çok kullanıcısı olabilir (Büyük kamera ekranı geliştirmesi, bölümler): her On bir Off ile
    /// kapanır, ekran ancak son kullanıcı kapatınca kararır. Akım yokken ekran da karanlık.
    /// </summary>
    public static class Cctv
    {
        /// <summary>Ekranın otobüse göre yeri: şoförün önünde, yukarıda.</summary>
        public static readonly Vector3 MonitorPos = new Vector3(-0.95f, 2.08f, 5.72f);

        static int users;
        static BusBuilder builder;
        static RenderTexture feed;
        static int tickedFrame = -1;

        public static void On()
        {
            users++;
            Apply();
        }

        public static void Off()
        {
            if (users > 0) users--;
            Apply();
        }

        /// <summary>Açıkken her kare: akım, parazit ve kayıt ışığı. Aynı karede bir kez işler.</summary>
        public static void Tick()
        {
            if (Time.frameCount == tickedFrame) return;
            tickedFrame = Time.frameCount;
            Apply();
        }

        static void Apply()
        {
            if (builder == null) builder = Object.FindAnyObjectByType<BusBuilder>();
            if (builder == null) return;
            var ep = EpisodeDirector.Instance;
            bool powered = !(ep != null && ep.IsSpawned && ep.PowerOut.Value);
            bool on = users > 0 && powered;

            var cam = builder.cctvCamera;
            if (cam != null)
            {
                if (on && feed == null)
                {
                    feed = new RenderTexture(192, 144, 16) { filterMode = FilterMode.Point, name = "KabinKamerasiRT" };
                }
                if (on && cam.targetTexture != feed) cam.targetTexture = feed;
                if (cam.enabled != on) cam.enabled = on;
            }

            if (builder.cctvScreen != null)
            {
                var m = builder.cctvScreen.sharedMaterial;
                if (on && m.mainTexture != feed) m.mainTexture = feed;
                // hafif parazit: ara ara bir kare kararır
                bool noise = on && Mathf.PerlinNoise(Time.time * 9f, 2.7f) < 0.12f;
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", on && !noise ? new Color(0.75f, 0.85f, 0.8f) : Color.black);
                m.color = on ? Color.white : new Color(0.01f, 0.012f, 0.012f);
            }

            if (builder.cctvLed != null)
            {
                bool blink = on && Mathf.Repeat(Time.time, 1f) < 0.5f;
                var m = builder.cctvLed.sharedMaterial;
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", blink ? new Color(3f, 0.05f, 0.05f) : Color.black);
            }
        }
    }
}
