/*
 * Lets a player sit on seat number index through the interaction interface, and shows the prompt
 * only when sitting is possible.
 */
using UnityEngine;

namespace SonDurak
{
    /// <summary>Otur + feneri şarj et (E). Prompt/RequestUse arayüzünü doldurur;
    /// otur isteğini TrySit'e koltuğun index'iyle yollar.</summary>
    public class PlayerSeat : MonoBehaviour, IInteractable
    {
        public int index;

        public string Prompt(PlayerController p)
        {
            var bus = BusState.Instance;
            // An empty prompt means nothing is offered: the bus is missing or not spawned, or the
            // player is driving, dead or seated.
            if (bus == null || !bus.IsSpawned || p.IsDriving || p.IsDead || p.IsSeated) return "";
            if (PlayerController.SeatTaken(index, p)) return "";
            return "[E] Otur  (dinlen, fenerini şarj et)";
        }

        /// <summary>
        /// Zero hold time, so using the seat acts right away.
        /// </summary>
        public float HoldDuration(PlayerController p) => 0f;

        public void RequestUse(PlayerController p, int action)
        {
            // Only action 0 is handled; other actions are ignored.
            if (action == 0) p.TrySit(index);
        }
    }
}
