using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// Bölüm tabanı. EpisodeDirector her bölümden bir tane kurar (new) ve D'yi atar.
    /// Sunucu: ShouldStart → ServerBegin → ServerTick ... → ServerEnd (D.ServerFinish ile).
    /// İstemci: ClientBegin → ClientTick / ClientLate ... → ClientEnd; sunucudan gelen olaylar ClientEvent'e.
    /// Ağa giden durum EpisodeDirector'ün değişkenlerinde (Stage, Mode, P, I1, F1...) tutulur.
    /// </summary>
    public abstract class Episode
    {
        public EpisodeDirector D;

        public BusState Bus => BusState.Instance;

        /// <summary>Bölüm sunucuda başlayalı geçen saniye.</summary>
        public float ServerTime => D != null ? D.ServerElapsed : 0f;

        /// <summary>Bölümün arasının başladığı mesafe.</summary>
        public float SegStartD => D != null ? Route.SegStart(D.Segment.Value) : 0f;

        /// <summary>Otobüsün aranın içinde aldığı yol.</summary>
        public float Rel => Bus != null ? Bus.Distance.Value - SegStartD : 0f;

        public abstract EpisodeType Type { get; }
        public abstract string Title { get; }

        /// <summary>Sunucu: ara başından bu kadar gidilince bölüm başlasın mı.</summary>
        public abstract bool ShouldStart(float rel);
        public abstract void ServerBegin();
        public abstract void ServerTick(float dt);
        public virtual void ServerEnd() { }

        /// <summary>Bir oyuncu bölümün dünya eşyasını (WorldItem) kullandı.</summary>
        public virtual void ServerUse(ulong sender, int item, int action) { }

        /// <summary>Telsizde merkezin ipucu.</summary>
        public virtual string RadioHint() => Route.Brief(Type);

        public virtual void ClientBegin() { }
        public virtual void ClientEnd() { }
        public virtual void ClientTick(float dt) { }
        public virtual void ClientLate() { }
        public virtual void ClientEvent(int code, Vector3 pos, float f) { }

        /// <summary>Yerel oyuncu için 0..1 tehlike (müzik, nabız).</summary>
        public virtual float LocalDanger(PlayerController player) => 0f;

        /// <summary>Bölümün HUD şeridi; boşsa gösterilmez.</summary>
        public virtual string ClientHud() => null;

        protected static void Destroy(Object obj)
        {
            if (obj != null) Object.Destroy(obj);
        }
    }
}
