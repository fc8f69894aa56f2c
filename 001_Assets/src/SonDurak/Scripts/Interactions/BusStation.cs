/*
 * Builds the interaction prompt, hold time and use action for one station on the bus, depending on
 * its type. The values come from the synced state on BusState and EpisodeDirector. Each enabled
 * station registers itself in a static map keyed by its type. Prompt returns the text to show, and
 * HoldDuration returns how many seconds the use must be held, where 0 means instant. RequestUse
 * handles two station types locally: the vending machine recharges the lantern or opens the shop,
 * and the rear watch starts watching. Every other station forwards action 0 to
 * BusState.UseStationRpc.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace SonDurak
{
    public class BusStation : MonoBehaviour, IInteractable
    {
        public StationType type;

        /// <summary>
        /// Holds one station per type, so the most recently enabled station of a type replaces any
        /// earlier one.
        /// </summary>
        public static readonly Dictionary<StationType, BusStation> ByType = new Dictionary<StationType, BusStation>();

        void OnEnable() { ByType[type] = this; }
        void OnDisable()
        {
            // Removes the entry only while it still points at this instance, so disabling an older
            // duplicate does not unregister the newer one.
            if (ByType.TryGetValue(type, out var b) && b == this) ByType.Remove(type);
        }

        public string Prompt(PlayerController p)
        {
            var b = BusState.Instance;
            if (b == null || !b.IsSpawned) return "";
            switch (type)
            {
                case StationType.DriverSeat:
                    // A DriverClientId of ulong.MaxValue marks the seat as empty.
                    if (b.DriverClientId.Value == ulong.MaxValue) return "[E] Şoför koltuğuna otur";
                    if (b.DriverClientId.Value == p.OwnerClientId) return "[E] Koltuktan kalk";
                    return "Koltuk dolu";
                case StationType.Door:
                    return b.DoorOpen.Value ? "[E] Kapıyı kapat" : "[E] Kapıyı aç";
                case StationType.Engine:
                    if (b.EngineBroken.Value) return "[E basılı tut] MOTORU TAMİR ET";
                    // Heat is rounded for display, so 72.6 shows as 73.
                    return $"Motor ısısı %{Mathf.RoundToInt(b.EngineHeat.Value)}  [E basılı tut] Soğut";
                case StationType.Vending:
                    var ep = EpisodeDirector.Instance;
                    if (ep != null && ep.IsSpawned && ep.PowerOut.Value) return "Otomatın ekranı karanlık (akım yok)";
                    string aid = p.IsWounded ? "  ·  ilk yardım var" : "";
                    // Battery is treated as a fraction, so 0.456 shows as 46.
                    return $"OTOMAT\n[E basılı tut] Feneri şarj et (pil %{Mathf.RoundToInt(p.Battery * 100f)})\n[G] Satın al: pil, sigorta, tuz... (kasa: {b.Money.Value}₺){aid}";
                case StationType.Radio:
                    return "TELSİZ\n[E basılı tut] Merkezi ara (ipucu)";
                case StationType.RearWatch:
                    // Returns no prompt while this player is already watching or is driving.
                    if (!p.Watching.Value && !p.IsDriving) return "ARKA CAM\n[E] Arkayı gözetle (gözcü)";
                    return "";
                case StationType.Breaker:
                    var power = EpisodeDirector.Instance;
                    if (power != null && power.IsSpawned && power.PowerOut.Value) return "Akım yok...";
                    if (!b.LightsOn.Value) return "[E] SİGORTAYI KALDIR";
                    return "Sigorta kutusu\n[E] İç ışıkları kapat";
            }
            return "";
        }

        public float HoldDuration(PlayerController p)
        {
            var b = BusState.Instance;
            if (type == StationType.Vending)
            {
                var ep = EpisodeDirector.Instance;
                if (ep != null && ep.IsSpawned && ep.PowerOut.Value) return 0f;
                // At 0.99 or above, recharging is pointless, so the hold is 0; this uses the same
                // threshold as RequestUse.
                if (p.Battery >= 0.99f) return 0f;
                return 2.5f;
            }
            if (type == StationType.Radio) return 1.4f;
            if (type == StationType.Engine && b != null)
            {
                // Mechanics work faster: cooling takes 0.7 s instead of 1.5 s, and repair takes
                // 1.2 s instead of 3 s.
                bool mechanic = p.Role.Value == (int)RoleType.Mechanic;
                if (!b.EngineBroken.Value) return mechanic ? 0.7f : 1.5f;
                return mechanic ? 1.2f : 3f;
            }
            return 0f;
        }

        public void RequestUse(PlayerController p, int action)
        {
            var b = BusState.Instance;
            if (b == null || !b.IsSpawned) return;

            // Vending is handled entirely on this client and returns before the RPC; any action
            // other than 0 or 1 does nothing.
            if (type == StationType.Vending)
            {
                var ep = EpisodeDirector.Instance;
                if (ep != null && ep.IsSpawned && ep.PowerOut.Value) return;
                if (action == 0 && p.Battery < 0.99f)
                {
                    p.RechargeBattery();
                    GameUI.Toast("Fener doldu.");
                    if (SoundFx.Instance != null) SoundFx.Instance.PlayNamed("spark", transform.position, 0.4f, 1.6f, 6f);
                }
                else if (action == 1)
                {
                    GameUI.OpenVending();
                }
                return;
            }

            // Apart from vending, only action 0 does anything.
            if (action != 0) return;
            if (type == StationType.RearWatch)
            {
                p.StartWatching();
                return;
            }
            // Sends the station type as an int so the bus state can dispatch on it.
            b.UseStationRpc((int)type, default);
        }
    }
}
