/*
 * Runs one bus passenger over the network. The server drives a state machine: waiting at a stop,
 * walking to the door, ticket inspection, boarding and sitting, and leaving or being refused.
 * Anomalous passengers can also hunt players in the dark and flee from them. Setup methods fill
 * the Pending fields before spawn, and OnNetworkSpawn copies them into NetworkVariables so every
 * client sees the same look, traits, stop, slot, special flag and state. Player actions arrive
 * through UseRpc and lead to ticket display, acceptance, refusal or ejection, each of which
 * changes BusState money and stats and queues waypoints. Update calls ServerTick on the server to
 * walk those waypoints and calls VisualTick on every peer to choose animations, head gaze, eye
 * glow and trait effects.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace SonDurak
{
    /// <summary>
    /// Yolcu: durakta bekliyor, çağrılırsa kapıya yürüyor, bilet kontrolü, koltuk, duraklarda iniş.
    /// Anomali yolcular karanlıkta avlanıyor; feneri tutulunca kaçıyor.
    /// Gerçek karakter çiziliyor: bekleme/yürüme/oturma/kaçma animasyonları.
    /// </summary>
    public class Passenger : NetworkBehaviour, IInteractable
    {
        /// <summary>
        /// Look is the seed behind the display name, the ticket name, the ticket's randomness, the
        /// model choice and the height; a change in its value makes BuildVisual rebuild the
        /// character on every peer.
        /// </summary>
        public readonly NetworkVariable<int> Look = new NetworkVariable<int>();
        /// <summary>
        /// Holds a PassengerState as an int; only server code writes it, and every peer reads it
        /// through CurrentState.
        /// </summary>
        public readonly NetworkVariable<int> State = new NetworkVariable<int>();
        /// <summary>
        /// Bitmask of traits, always tested through Traits.Has; it decides the dialogue, the ticket
        /// faults, the animations and the visual effects.
        /// </summary>
        public readonly NetworkVariable<int> TraitBits = new NetworkVariable<int>();
        /// <summary>
        /// Default -1 means the passenger is not tied to a roadside stop; Waiting placement on the
        /// server and the client only happens when the value is 0 or more.
        /// </summary>
        public readonly NetworkVariable<int> StopIndex = new NetworkVariable<int>(-1);
        /// <summary>
        /// Queue position at the stop; WaitD spaces the slots 1.3 units apart along the road.
        /// </summary>
        public readonly NetworkVariable<int> Slot = new NetworkVariable<int>();
        /// <summary>
        /// A value of 1 switches to the female model set and a pale recolor, and starts a timed
        /// lights-out while the passenger is seated; other values have no special handling here.
        /// </summary>
        public readonly NetworkVariable<int> Special = new NetworkVariable<int>();

        public PassengerState CurrentState => (PassengerState)State.Value;

        private static readonly string[] MaleNames = { "Ahmet","Mehmet","Mustafa","Hasan","Hüseyin","İbrahim","Murat","Emre","Kemal","Osman","Yusuf","Cem","Serkan","Orhan" };
        private static readonly string[] FemaleNames = { "Ayşe","Fatma","Emine","Hatice","Zeynep","Elif","Meryem","Sevgi","Leyla","Gülsüm","Derya","Nermin","Selin","Hülya" };
        private static readonly string[] Surnames = { "Y.","K.","A.","Ş.","D.","Ç.","T.","Ö.","B.","E." };
        private static readonly string[] Names = { "Teyze","Amca","Öğrenci","Takım Elbiseli","Balıkçı","Simitçi","Dede","Kuaför","Turist","Uykulu Adam","Hemşire","Gece Bekçisi","Futbolcu","Postacı" };
        /// <summary>
        /// Indexes Names by |Look| mod 14, so Look 17 gives index 3 and Look -17 gives the same
        /// name.
        /// </summary>
        public string DisplayName => Names[Mathf.Abs(Look.Value) % Names.Length];
        public int TraitsValue => TraitBits.Value;

        /// <summary>
        /// These server-side fields are not replicated, and NonSerialized keeps Unity from saving
        /// them. Dest is a stop index that StopName renders, and 7 or more shows as the final stop.
        /// </summary>
        [System.NonSerialized] public int Dest;
        [System.NonSerialized] public int SeatIndex = -1;
        [System.NonSerialized] public int BoardStop;
        [System.NonSerialized] public bool IsMimic;
        /// <summary>
        /// The Pending values only matter before spawn: OnNetworkSpawn copies them once into the
        /// NetworkVariables, and later writes to them change nothing on clients.
        /// </summary>
        [System.NonSerialized] public int PendingSpecial;
        [System.NonSerialized] public int PendingTraits;
        [System.NonSerialized] public int PendingSlot;
        [System.NonSerialized] public int PendingStop = -1;
        [System.NonSerialized] public PassengerState PendingState;
        /// <summary>
        /// Set once the passenger has been let into a seat, and cleared again when they leave, are
        /// ejected or are scared off.
        /// </summary>
        [System.NonSerialized] public bool CountedIn;

        public static float SidewalkY => -0.62f;
        public static float WaitRoadX => 6.6f;

        /// <summary>
        /// Road distance of a waiting slot: the stop distance minus 1.4, plus 1.3 per slot. At stop
        /// distance 100, slot 0 sits at 98.6 and slot 2 at 101.2.
        /// </summary>
        public static float WaitD(int stop, int slot)
        {
            return BusState.StopDistance(stop) - 1.4f + slot * 1.3f;
        }

        /// <summary>
        /// InspectSpot is where a passenger snaps when they finish the entry path and become
        /// AtDoor. StepMid is the gated step waypoint used both on the way in and on the way out.
        /// </summary>
        public static readonly Vector3 InspectSpot = new Vector3(0.55f, 0, 4.95f);
        public static readonly Vector3 StepMid = new Vector3(1.75f, -0.35f, 4.55f);
        /// <summary>
        /// DoorSpot is the outside door point pushed 0.25 along x; exit paths end at DoorSpot plus
        /// an away offset.
        /// </summary>
        public static Vector3 DoorSpot => BusBuilder.DoorOutside + new Vector3(0.25f, 0, 0);
        private static readonly Quaternion InspectFacing = Quaternion.LookRotation(new Vector3(-1f, 0, -0.45f));

        /// <summary>
        /// Registry of live passengers on every peer. OnNetworkSpawn adds to it, OnNetworkDespawn
        /// and OnDestroy remove from it, and ServerStareAll walks it.
        /// </summary>
        public static readonly List<Passenger> All = new List<Passenger>();

        /// <summary>
        /// path and gates are parallel lists: gates[i] true means waypoint i is not passed while
        /// the door is closed and is never scrolled by ShiftWorld. AddPt, ClearPath and FollowPath
        /// always change both lists together so the indices stay aligned.
        /// </summary>
        private readonly List<Vector3> path = new List<Vector3>();
        private readonly List<bool> gates = new List<bool>();
        /// <summary>
        /// int.MinValue means nothing has been built yet, so the first BuildVisual call always
        /// builds.
        /// </summary>
        private int builtLook = int.MinValue;
        /// <summary>
        /// -1 means no tell animation is running; TellRpc sets it, and VisualTick resets it to -1
        /// once the tell duration has passed.
        /// </summary>
        private int tellType = -1;
        private float specialTimer = 40f;
        private float shiftTimer = 25f;
        /// <summary>
        /// Starts at -1 so the first VisualTick sees a state change; the morph check compares the
        /// current state against it.
        /// </summary>
        private int lastSt = -1;
        /// <summary>
        /// Pool of ten drip cubes for the Wet trait. WetTick reuses inactive entries and creates a
        /// cube only where an entry is still null.
        /// </summary>
        private readonly Transform[] drops = new Transform[10];
        private readonly Vector3[] dropVel = new Vector3[10];
        private float flickerT = 3f;
        private readonly Transform[] uvQuads = new Transform[3];

        /// <summary>
        /// Prepares a passenger who waits at roadside stop `stop` in queue `slot`. Call it before
        /// spawn, because only then are the Pending values copied into the network state.
        /// </summary>
        public void ServerSetupWaiting(int stop, int slot, int dest, int traits, int look)
        {
            SeatIndex = -1; Dest = dest; BoardStop = stop; PendingTraits = traits;
            // IsMimic comes from the trait bits here. ServerMakeMimic can also set it later,
            // without changing the traits.
            IsMimic = Traits.IsAnomaly(traits); pendingLook = look;
            PendingStop = stop; PendingSlot = slot;
            PendingState = PassengerState.Waiting;
            ClearPath(); ResetTimers();
        }
        /// <summary>
        /// Prepares a passenger who appears directly at the door for inspection. PendingStop -1
        /// leaves them unbound to any stop, and BoardStop falls back to 0 when no BusState exists.
        /// </summary>
        public void ServerSetupAtDoor(int dest, int traits, int look, int special)
        {
            SeatIndex = -1; Dest = dest;
            BoardStop = BusState.Instance != null ? BusState.Instance.NextStop.Value : 0;
            PendingTraits = traits; IsMimic = Traits.IsAnomaly(traits); pendingLook = look;
            PendingSpecial = special; PendingStop = -1;
            PendingState = PassengerState.AtDoor;
            ClearPath(); ResetTimers();
        }
        /// <summary>
        /// Prepares a passenger who spawns already seated in `seat`, not counted as let in and with
        /// no special role.
        /// </summary>
        public void ServerSetupSeated(int seat, int dest, int traits, int look)
        {
            SeatIndex = seat; Dest = dest;
            BoardStop = BusState.Instance != null ? BusState.Instance.NextStop.Value : 0;
            PendingTraits = traits; IsMimic = Traits.IsAnomaly(traits); pendingLook = look;
            PendingSpecial = 0; PendingStop = -1;
            PendingState = PassengerState.Seated; CountedIn = false;
            ClearPath(); ResetTimers();
        }
        /// <summary>
        /// Prepares a spawned hunter. Dest 7 is shown as the final stop, IsMimic is forced true
        /// whatever the traits say, and attackTimer is set after ResetTimers because ResetTimers
        /// sets it to 2.
        /// </summary>
        public void ServerSetupHunter(int traits, int look)
        {
            SeatIndex = -1; Dest = 7;
            BoardStop = BusState.Instance != null ? BusState.Instance.NextStop.Value : 0;
            PendingTraits = traits; IsMimic = true; pendingLook = look;
            PendingSpecial = 0; PendingStop = -1;
            PendingState = PassengerState.Hunting; CountedIn = false;
            ClearPath(); ResetTimers();
            attackTimer = 2.5f;
        }
        /// <summary>
        /// Re-rolls the per-passenger timers so that passengers created together do not tell or
        /// hunt in lockstep. Tells first come after 6–12 s, and the hunt delay is 1–4 s.
        /// </summary>
        private void ResetTimers()
        {
            tellTimer = Random.Range(6f, 12f); attackTimer = 2f;
            huntDelay = Random.Range(1f, 4f); litTimer = 0;
            stateTimer = 0f; knockTimer = 0f;
        }

        /// <summary>
        /// The server copies every Pending value into the replicated variables and rolls the
        /// lights-out delay for special passengers to 30–45 s. Every peer then subscribes to Look
        /// changes and builds the model once from the current value.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            // The Contains check keeps a repeated spawn from listing the same passenger twice.
            if (!All.Contains(this)) All.Add(this);
            if (IsServer)
            {
                Look.Value = pendingLook; TraitBits.Value = PendingTraits;
                StopIndex.Value = PendingStop; Slot.Value = PendingSlot;
                Special.Value = PendingSpecial; State.Value = (int)PendingState;
                specialTimer = Random.Range(30f, 45f);
            }
            Look.OnValueChanged += OnLookChanged;
            BuildVisual(Look.Value);
        }
        /// <summary>
        /// Removes the passenger from the registry and unsubscribes, so a pooled or despawned
        /// object no longer rebuilds on Look changes.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            All.Remove(this);
            Look.OnValueChanged -= OnLookChanged;
        }
        /// <summary>
        /// Removes the passenger again on destroy, so an object destroyed without a network despawn
        /// does not stay in All.
        /// </summary>
        public override void OnDestroy()
        {
            All.Remove(this);
            base.OnDestroy();
        }

        private void OnLookChanged(int oldValue, int newValue)
        {
            BuildVisual(newValue);
        }

        /// <summary>
        /// Turns an existing passenger into an anomaly on the server only; IsMimic is not
        /// replicated. It shortens the hunt delay to 0.5–2 s and sends tell type 2, a random head
        /// jitter, for 2.5 s.
        /// </summary>
        public void ServerMakeMimic()
        {
            if (!IsServer) return;
            IsMimic = true;
            huntDelay = Random.Range(0.5f, 2f);
            TellRpc(2, transform.position + Vector3.forward, 2.5f);
        }
        /// <summary>
        /// Only spawned, Seated passengers react: each gets tell type 1, which turns the head
        /// toward the target for the given number of seconds.
        /// </summary>
        public static void ServerStareAll(Vector3 target, float seconds)
        {
            foreach (var p in All)
                if (p != null && p.IsSpawned && p.CurrentState == PassengerState.Seated)
                    p.TellRpc(1, target, seconds);
        }

        /// <summary>
        /// True while the passenger is still outside the bus: either waiting at the stop, or
        /// approaching but not yet past the inside check.
        /// </summary>
        public bool IsOutsideQueue
        {
            get
            {
                var s = CurrentState;
                return s == PassengerState.Waiting || (s == PassengerState.Approaching && !BusBuilder.IsInside(transform.position));
            }
        }

        private void ClearPath() { path.Clear(); gates.Clear(); }
        private void AddPt(Vector3 p, bool gate = false) { path.Add(p); gates.Add(gate); }
        /// <summary>
        /// Entry route: the gated StepMid first, so the passenger waits there for the door, then
        /// the inside door point, then InspectSpot. Finishing this route while Approaching makes
        /// the passenger AtDoor.
        /// </summary>
        private void AddEntryPath()
        {
            AddPt(StepMid, true);
            AddPt(BusBuilder.DoorInside, false);
            AddPt(InspectSpot, false);
        }
        /// <summary>
        /// Exit route: the inside door point, the gated StepMid, DoorSpot, then DoorSpot shifted by
        /// `away`. Because StepMid is gated, callers open the door so the passenger is not stuck.
        /// </summary>
        private void AddExitPath(Vector3 away)
        {
            AddPt(BusBuilder.DoorInside, false);
            AddPt(StepMid, true);
            AddPt(DoorSpot, false);
            AddPt(DoorSpot + away, false);
        }

        /// <summary>
        /// Interaction text for the current state. Refused and Fleeing passengers return an empty
        /// prompt.
        /// </summary>
        public string Prompt(PlayerController p)
        {
            switch (CurrentState)
            {
                case PassengerState.AtDoor: return DisplayName + " bilet kontrolünde\n[E] Bileti incele / konuş    [R] OTUR    [G] İN (reddet)";
                case PassengerState.Waiting: return DisplayName + " (durakta bekliyor)";
                case PassengerState.Approaching: return BusBuilder.IsInside(transform.position) ? DisplayName + " içeri giriyor" : DisplayName + " kapıya geliyor (kapıyı açın)";
                case PassengerState.Hunting: return "BU ŞEY İNSAN DEĞİL!\nFeneri [F] üstüne tut, kovala!";
                case PassengerState.Seated: return DisplayName + "\n[E] Konuş    [G] Koltuğundan kaldır, indir";
                case PassengerState.Refused:
                case PassengerState.Fleeing: return "";
                default: return DisplayName;
            }
        }
        /// <summary>
        /// Zero, so interactions fire immediately and need no hold.
        /// </summary>
        public float HoldDuration(PlayerController p) { return 0f; }

        /// <summary>
        /// Forwards the action number to the server. UseRpc reads 0 as inspect or talk, 1 as refuse
        /// or eject, and 2 as accept.
        /// </summary>
        public void RequestUse(PlayerController p, int action)
        {
            UseRpc(action);
        }

        [Rpc(SendTo.Server)]
        public void UseRpc(int action, RpcParams rpcParams = default)
        {
            var bus = BusState.Instance; if (bus == null) return;
            ulong sender = rpcParams.Receive.SenderClientId;
            var pObj = bus.PlayerObjectOf(sender); if (pObj == null) return;
            var pl = pObj.GetComponent<PlayerController>();
            if (pl != null && pl.IsDead) return;
            var s = CurrentState;
            float range = s == PassengerState.AtDoor ? 6.5f : 3.8f;
            if (Vector3.Distance(pObj.transform.position, transform.position) > range) return;
            if (s == PassengerState.AtDoor)
            {
                if (action == 0) SendTicket(sender);
                else if (action == 2) ServerAccept(sender);
                else if (action == 1) ServerRefuse(sender);
            }
            else if (s == PassengerState.Seated && action == 0) ServerSay(sender, SpeechDestination(sender, true));
            else if (s == PassengerState.Seated && action == 1) ServerEject(sender);
        }

        /// <summary>
        /// Stops 0–6 render as "Durak 1"–"Durak 7"; index 7 or more is the final stop.
        /// </summary>
        private static string StopName(int i) => i < 7 ? $"Durak {i + 1}" : "SON DURAK";

        /// <summary>
        /// Builds the ticket text with a System.Random seeded from Look and BoardStop, so repeated
        /// inspections show the same faults. For example, Look 4 and BoardStop 2 give seed
        /// 4*31+2*7+3 = 141.
        /// </summary>
        private void SendTicket(ulong sender)
        {
            int t = TraitBits.Value;
            var rand = new System.Random(Look.Value * 31 + BoardStop * 7 + 3);
            string line = "HAT 13", date = "10.10", seal = "VAR (kırmızı)";
            // With the Returned trait the printed boarding stop is earlier: BoardStop minus 1,
            // minus 1 more for an odd Look, clamped at 0. BoardStop 3 with an odd Look prints stop
            // index 1, shown as "Durak 2".
            string board = StopName(Traits.Has(t, Trait.Returned) ? Mathf.Max(0, BoardStop - 1 - (Look.Value & 1)) : BoardStop);
            string dest = StopName(Dest);
            string name = TicketName();
            // A bad ticket gets exactly one of five faults, chosen by the seeded random.
            if (Traits.Has(t, Trait.BadTicket))
            {
                switch (rand.Next(5)) { case 0: date = "31.02"; break; case 1: line = "HAT 31"; break; case 2: seal = "YOK"; break; case 3: date = "13.13"; break; default: line = "HAT 13"; dest = "—— (boş)"; seal = "YOK"; break; }
            }
            // BadDest draws from the same seeded stream. Its pick therefore depends on whether
            // BadTicket already used a number, but it stays stable per passenger.
            if (Traits.Has(t, Trait.BadDest)) dest = rand.Next(2) == 0 ? "Durak 13" : "—— (boş)";
            // The speech is built with UnityEngine.Random, so unlike the ticket it can change on
            // each inspection.
            string speech = SpeechDestination(sender, false);
            string[] lines;
            // Coin payers show a different card with no ticket line; the board, destination and
            // name lines still come from the values computed above.
            if (Traits.Has(t, Trait.Coins))
                lines = new[] { "Bilet:     YOK", "Uzattığı:  " + (2 + rand.Next(3)) + " bozuk para", "Basım:     1987  (paslı, ıslak)", "Biniş:     " + board, "İniş:      " + dest, "Ad:        " + name };
            else
                lines = new[] { "Hat:       " + line, "Tarih:     " + date + "  ·  03:13", "Biniş:     " + board, "İniş:      " + dest, "Ad:        " + name, "Mühür:     " + seal };
            // The Tickets stat goes up on every inspection, repeats included.
            if (BusState.Instance != null) BusState.Instance.ServerStat(sender, BusState.Stat.Tickets, 1);
            // The ticket and speech go only to the client that asked.
            TicketRpc(DisplayName, string.Join("\n", lines), speech, RpcTarget.Single(sender, RpcTargetUse.Temp));
            if (SoundFx.Instance != null) SoundRpc("ticket_punch", transform.position + Vector3.up * 1.2f, 0.5f);
        }
        /// <summary>
        /// Mirrors BuildVisual's model choice, so the name's gender matches the model that is
        /// shown. Without the character library it falls back to the cached female field.
        /// </summary>
        private bool ModelFemale
        {
            get
            {
                if (!CharacterLibrary.Available) return female;
                return CharacterLibrary.IsFemale(Special.Value == 1 ? CharacterLibrary.Female(Look.Value) : CharacterLibrary.Passenger(Look.Value));
            }
        }
        /// <summary>
        /// Seeded from Look alone, so every call and every peer gets the same first name and
        /// surname.
        /// </summary>
        private string TicketName()
        {
            var rand = new System.Random(Look.Value * 13 + 7);
            var arr = ModelFemale ? FemaleNames : MaleNames;
            return arr[rand.Next(arr.Length)] + " " + Surnames[rand.Next(Surnames.Length)];
        }
        /// <summary>
        /// Returns the ticket's first name. With NameMismatch it draws up to ten names from a
        /// separate seed until one differs; if all ten draws match, the ticket name is spoken
        /// anyway.
        /// </summary>
        private string SpokenName()
        {
            string first = TicketName().Split(' ')[0];
            // Anomalide söylenen ad biletteki adla uyuşmayabilir
            if (!Traits.Has(TraitBits.Value, Trait.NameMismatch)) return first;
            var r = new System.Random(Look.Value * 29 + 3);
            var arr = ModelFemale ? FemaleNames : MaleNames;
            string n = first;
            for (int k = 0; k < 10 && n == first; k++) n = arr[r.Next(arr.Length)];
            return n;
        }
        /// <summary>
        /// Reverses character by character, so a spoken line becomes mirror text.
        /// </summary>
        private static string Reverse(string x)
        {
            char[] a = x.ToCharArray(); System.Array.Reverse(a); return new string(a);
        }

        /// <summary>
        /// The line tables use {0} for the destination stop name, filled in by string.Format.
        /// LinesBadDest has no placeholder and is used as is.
        /// </summary>
        private static string[] LinesNormal = new[] {
            "{0}, lütfen.", "{0}. Geç kaldım zaten.", "Beni {0} durağında bırakır mısınız?", "{0}. Bu saatte başka otobüs yok, değil mi?",
            "Eve gidiyorum. {0}.", "Vardiyadan çıktım. {0}.", "{0}... Bu hat hep bu kadar boş mu?", "Hastaneden dönüyorum. {0}.",
            "{0}. Dışarısı çok soğuk.", "{0}. Az önce durakta biri daha vardı... gitti mi?", "Annemlere gidiyorum, {0}.", "{0}. Kartım bitti, bilet aldım.",
        };
        private static string[] LinesDrunk = new[] {
            "{0}... hık... galiba.", "Abi {0}... yok yok, bi sonraki. Yok, {0}.", "Hık. {0}. Söz, sorun çıkarmicam.", "{0}! Şarkı söyleyebilir miyim? Söylemiyim.",
        };
        private static string[] LinesCrying = new[] {
            "(ağlayarak) {0}... lütfen, hemen gidelim.", "(burnunu çekerek) {0}. Özür dilerim.", "{0}... sadece eve gitmek istiyorum.", "(gözleri kıpkırmızı) {0}.",
        };
        private static string[] LinesTired = new[] {
            "{0}. Uyursam uyandırır mısın?", "(esneyerek) {0}.", "{0}. On altı saattir ayaktayım.", "{0}... gözlerim kapanıyor.",
        };
        private static string[] LinesOld = new[] {
            "Evladım, {0} durağında inecem, haber verirsin.", "Gözlüğüm yok, {0} gelince söyle oğlum.", "{0}. Eskiden bu hatta tramvay vardı.", "{0}. Bu saatte otobüs mü kalmış, şükür.",
        };
        private static string[] LinesNervous = new[] {
            "{0}. Hızlı gidelim lütfen.", "(arkasına bakarak) {0}. Biri peşimde mi?", "{0}... kapıyı çabuk kapatın.", "{0}. Duraktaki adamı gördünüz mü?",
        };
        private static string[] LinesPhone = new[] {
            "(telefonla) ...evet anne, {0}. Geliyorum.", "{0}. (gözünü telefondan ayırmıyor)", "(telefona) Şimdi bindim. {0}. Kapatıyorum.",
        };
        private static string[] LinesBadDest = new[] {
            "Aşağıya.", "Durak 13. Hep orada inerim.", "Son duraktan sonraki durağa.", "Eve... hepimiz eve gidiyoruz.", "Senin ineceğin yere.", "Göl kenarına. Hani suyun altındaki durak.", "Hat 13'ün bittiği yere. Orada bir ışık var.",
        };
        // Oturuyorken, normal
        private static string[] LinesSeated = new[] {
            "Bu otobüs hep bu kadar soğuk mu?", "Az önce camda bir şey gördüm sanki.", "Şoför bey, biraz hızlı gidebilir miyiz?", "{0} durağını kaçırmayın lütfen.", "Bu hatta gece kimse binmez derlerdi.", "Arkadaki koltukta biri mi oturuyordu?", "Radyo kendi kendine açıldı, duydunuz mu?", "Yarın işe gitmem lazım...", "Sizce de ışıklar titriyor mu?", "Durakları sayıyorum. Bir tane fazla geldi sanki.",
        };
        /// <summary>
        /// These lines have no {0}, so formatting them with the stop name leaves them unchanged.
        /// </summary>
        private static string[] LinesSeatedOdd = new[] { // Anomali biraz tuhaf
            "Kaç kişiyiz? Saydın mı?", "Ben hiç inmedim.", "Bu otobüste daha önce de vardım. Çok önce.", "Sen de mi duydun? Adını söylüyorlar.",
        };

        /// <summary>
        /// Uniform pick; the integer Range excludes its maximum, so every index is valid.
        /// </summary>
        private static string Pick(string[] arr) => arr[Random.Range(0, arr.Length)];

        private string SpeechDestination(ulong sender, bool seated)
        {
            int t = TraitBits.Value;
            string player = PlayerController.NameOf(sender);
            string d = StopName(Dest);
            string speech;
            if (seated)
                speech = IsMimic && Random.value < 0.35f ? string.Format(Pick(LinesSeatedOdd), d) : string.Format(Pick(LinesSeated), d);
            else if (Traits.Has(t, Trait.BadDest)) speech = Pick(LinesBadDest);
            else if (Traits.Has(t, Trait.Drunk)) speech = string.Format(Pick(LinesDrunk), d);
            else if (Traits.Has(t, Trait.Crying)) speech = string.Format(Pick(LinesCrying), d);
            else if (Traits.Has(t, Trait.Tired)) speech = string.Format(Pick(LinesTired), d);
            else if (Traits.Has(t, Trait.Old)) speech = string.Format(Pick(LinesOld), d);
            else if (Traits.Has(t, Trait.Nervous)) speech = string.Format(Pick(LinesNervous), d);
            else if (Traits.Has(t, Trait.Phone)) speech = string.Format(Pick(LinesPhone), d);
            else speech = string.Format(Pick(LinesNormal), d);
            // The self-introduction is only given at the door, not when seated.
            if (!seated) speech = "Ben " + SpokenName() + ". " + speech;
            if (!seated && Traits.Has(t, Trait.Coins))
                speech = "(avucunu açıp paslı bozuk paralar uzatıyor) Bilet kalmamış... bunlar olur mu? " + speech;
            // KnowsName greets the asking player by name, whether the passenger is seated or at
            // the door.
            if (Traits.Has(t, Trait.KnowsName)) speech = "Merhaba " + player + ". Seni bekliyordum. " + speech;
            if (!seated && Traits.Has(t, Trait.Returned)) speech = "Bu hatta ilk kez biniyorum. " + speech;
            // Reversal happens before the Frozen and Backwards notes are added, so those stage
            // notes stay readable. For example, with ReverseSpeech and Frozen the result is
            // "(dudakları kıpırdamıyor) " followed by the reversed line.
            if (Traits.Has(t, Trait.ReverseSpeech)) speech = Reverse(speech);
            if (Traits.Has(t, Trait.Frozen)) speech = "(dudakları kıpırdamıyor) " + speech;
            if (Traits.Has(t, Trait.Backwards)) speech = "(size arkası dönük konuşuyor) " + speech;
            return speech;
        }

        /// <summary>
        /// Sends the line only to the asking client, shown there as a toast.
        /// </summary>
        private void ServerSay(ulong sender, string s)
        {
            SayRpc(DisplayName, s, RpcTarget.Single(sender, RpcTargetUse.Temp));
        }

        [Rpc(SendTo.SpecifiedInParams)]
        private void TicketRpc(string who, string ticket, string speech, RpcParams rpcParams)
        {
            GameUI.ShowTicket(who, ticket, speech);
        }
        [Rpc(SendTo.SpecifiedInParams)]
        private void SayRpc(string who, string speech, RpcParams rpcParams)
        {
            GameUI.Toast(who + ": \"" + speech + "\"");
        }
        /// <summary>
        /// Plays on every peer with a small random pitch of 0.92–1.08, so repeats sound varied.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        private void SoundRpc(string clip, Vector3 pos, float vol)
        {
            if (SoundFx.Instance != null) SoundFx.Instance.PlayNamed(clip, pos, vol, Random.Range(0.92f, 1.08f), 14f);
        }

        // ----------------- sunucu davranışı -----------------
        public void ServerCallToDoor()
        {
            // Works only on the server and only for Waiting passengers. It builds a walk at step
            // height -0.7 to the door, sets the state to Approaching, and adds the gated entry
            // route after it.
            if (!IsServer || CurrentState != PassengerState.Waiting) return;
            ClearPath();
            Vector3 now = transform.position;
            const float STEP = -0.7f;
            float doorX = 2.15f;
            // target is the current x clamped between the door edge and DoorSpot.x, so the walk
            // lines up in front of the door.
            float target = Mathf.Clamp(now.x, doorX, DoorSpot.x);
            bool sameSide = Mathf.Abs(now.z) < 6.8f;
            // A passenger left of the door edge on the near side (|z| < 6.8) first moves sideways
            // to x 2.15. Otherwise, one far away in both x and z gets a point that moves at most 1
            // unit toward the door in z. From z 10 with the door at z 4, that point sits at z 9.
            if (now.x < doorX - 0.05f && sameSide) AddPt(new Vector3(doorX, STEP, now.z));
            else if (Mathf.Abs(now.x - target) > 0.4f && Mathf.Abs(now.z - DoorSpot.z) > 1.5f)
                AddPt(new Vector3(target, STEP, now.z + Mathf.Clamp(DoorSpot.z - now.z, -1f, 1f)));
            AddPt(new Vector3(target, STEP, DoorSpot.z));
            AddEntryPath();
            stateTimer = 0f;
            // Starting the knock timer at 3 brings the first knock after 3 s at a closed door
            // instead of 6.
            knockTimer = 3f;
            State.Value = (int)PassengerState.Approaching;
        }

        /// <summary>
        /// With no free seat the passenger stays AtDoor and only the acting player is told. An
        /// accepted anomaly still counts a fare but adds no money and records a BadCall; an
        /// innocent adds the current fare and records a GoodCall.
        /// </summary>
        private void ServerAccept(ulong sender)
        {
            var bus = BusState.Instance;
            int seat = bus.ServerFindFreeSeat();
            if (seat < 0) { bus.ServerTellPlayer(sender, "Otobüs dolu! Önce birilerinin inmesi lazım."); return; }
            SendToSeat(seat);
            CountedIn = true;
            bus.ServerStat(sender, IsMimic ? BusState.Stat.BadCall : BusState.Stat.GoodCall, 1);
            string who = PlayerController.NameOf(sender);
            if (IsMimic)
            {
                bus.FaresCollected.Value++;
                bus.ServerTellPlayer(sender, DisplayName + " bilet parası yerine avucuna ıslak, kuru yapraklar bıraktı...");
            }
            else { int f = bus.FareNow; bus.Money.Value += f; bus.FaresCollected.Value++;
                bus.ServerTellPlayer(sender, DisplayName + " kontrolden geçti (+" + f + "₺)"); }
            bus.MessageRpc($"{who}, {Tr.Acc(DisplayName)} koltuğuna gönderdi.");
        }
        /// <summary>
        /// Route: the front of the aisle, the aisle level with the seat, then the seat. The state
        /// is Boarding until ServerTick finds the route finished and makes it Seated.
        /// </summary>
        private void SendToSeat(int seat)
        {
            SeatIndex = seat; ClearPath();
            Vector3 sp = BusBuilder.SeatPosition(seat);
            AddPt(BusBuilder.AisleFront);
            AddPt(BusBuilder.AisleAt(sp.z));
            AddPt(sp);
            State.Value = (int)PassengerState.Boarding;
        }

        /// <summary>
        /// Refusing an anomaly pays MimicReward, counts a catch and sends it Fleeing out the door.
        /// Refusing an innocent costs InnocentPenalty and sends them walking out as Refused. In
        /// both cases the stat records whether the call was right.
        /// </summary>
        private void ServerRefuse(ulong sender)
        {
            var bus = BusState.Instance;
            string who = PlayerController.NameOf(sender);
            ClearPath(); stateTimer = 0f; SeatIndex = -1;
            bus.ServerStat(sender, IsMimic ? BusState.Stat.GoodCall : BusState.Stat.BadCall, 1);
            if (IsMimic)
            {
                bus.Money.Value += BusState.MimicReward; bus.MimicsCaught.Value++;
                AddExitPath(new Vector3(7f, 0f, -16f));
                // The exit route passes the gated StepMid, so the door is opened here or
                // FollowPath would hold the fleeing anomaly at the step.
                if (!bus.DoorOpen.Value) bus.DoorOpen.Value = true;
                State.Value = (int)PassengerState.Fleeing;
                RevealRpc(transform.position + Vector3.up * 1.5f);
                if (EpisodeDirector.Instance != null) EpisodeDirector.Instance.FlickerRpc(1.6f);
                bus.MessageRpc($"{who} onu indirdi: O BİR ANOMALİYDİ! (+{BusState.MimicReward}₺)");
            }
            else
            {
                bus.Money.Value -= BusState.InnocentPenalty; bus.InnocentsThrown.Value++;
                AddExitPath(new Vector3(2.6f, 0f, 9f));
                State.Value = (int)PassengerState.Refused;
                bus.MessageRpc($"{who}, masum bir yolcuyu ({DisplayName}) geri indirdi. (-{BusState.InnocentPenalty}₺)");
            }
        }

        // Oturmuş anomaliyi veya masumu otobüsten kaldır
        private void ServerEject(ulong sender)
        {
            // Ejection walks the passenger to the aisle level with their seat, then to the front,
            // then out. A seated anomaly pays 50 if it has the Uninvited trait and 25 otherwise,
            // then flees. An innocent costs InnocentPenalty and becomes Leaving.
            var bus = BusState.Instance; if (bus == null) return;
            string who = PlayerController.NameOf(sender);
            CountedIn = false; SeatIndex = -1; ClearPath(); stateTimer = 0f;
            Vector3 p = transform.position;
            AddPt(BusBuilder.AisleAt(p.z)); AddPt(BusBuilder.AisleFront);
            if (IsMimic)
            {
                bool uninvited = Traits.Has(TraitBits.Value, Trait.Uninvited);
                int bonus = uninvited ? 50 : 25;
                bus.Money.Value += bonus; bus.MimicsCaught.Value++;
                bus.ServerStat(sender, BusState.Stat.GoodCall, 1);
                AddExitPath(new Vector3(7f, 0f, -16f));
                if (!bus.DoorOpen.Value) bus.DoorOpen.Value = true;
                State.Value = (int)PassengerState.Fleeing;
                RevealRpc(transform.position + Vector3.up * 1.5f);
                if (EpisodeDirector.Instance != null) EpisodeDirector.Instance.FlickerRpc(1.6f);
                bus.MessageRpc(uninvited
                    ? $"{who} sayılmayan yolcuyu koltuğundan kaldırdı: O BİZDEN DEĞİLDİ! (+{bonus}₺)"
                    : $"{who} oturan bir anomaliyi koltuğundan kaldırdı! (+{bonus}₺)");
            }
            else
            {
                bus.Money.Value -= BusState.InnocentPenalty; bus.InnocentsThrown.Value++;
                bus.ServerStat(sender, BusState.Stat.BadCall, 1);
                AddExitPath(new Vector3(2.2f, 0f, -7f));
                State.Value = (int)PassengerState.Leaving;
                bus.MessageRpc($"{who}, {Tr.Acc(DisplayName)} koltuğundan kaldırıp indirdi. Masummuş! (-{BusState.InnocentPenalty}₺)");
            }
        }

        /// <summary>
        /// The passenger becomes Refused with an empty route. FollowPath then reports arrival every
        /// tick, so despawn waits until 25 s have passed or the passenger has scrolled past z -40.
        /// </summary>
        public void ServerLeftBehind()
        {
            if (!IsServer) return;
            ClearPath(); stateTimer = 0f;
            State.Value = (int)PassengerState.Refused;
        }
        /// <summary>
        /// Plays the reveal sounds on every peer. Only a local player within 9 units gets the full
        /// fear effect and a camera shake.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        private void RevealRpc(Vector3 pos)
        {
            if (SoundFx.Instance != null)
            {
                SoundFx.Instance.PlayNamed("monster_screech", pos, 1f, 0.9f, 30f);
                SoundFx.Instance.PlayNamed("bone_crack", pos, 1f, 1f, 15f);
            }
            var local = PlayerController.Local;
            if (local != null && Vector3.Distance(local.transform.position, pos) < 9f)
            {
                if (PS1Screen.Instance != null) PS1Screen.Instance.Fear = 1f;
                local.Shake(0.5f);
            }
        }
        /// <summary>
        /// Innocent leavers are reported to the bus with their Look value; anomalies are not. The
        /// route runs aisle, front of aisle, then out through the exit path.
        /// </summary>
        public void ServerStartLeaving()
        {
            if (!IsServer) return;
            if (!IsMimic && BusState.Instance != null) BusState.Instance.ServerRememberLeft(Look.Value);
            CountedIn = false;
            State.Value = (int)PassengerState.Leaving;
            ClearPath();
            Vector3 cur = transform.position;
            AddPt(BusBuilder.AisleAt(cur.z)); AddPt(BusBuilder.AisleFront);
            AddExitPath(new Vector3(2.2f, 0f, -7f));
            stateTimer = 0f;
        }

        // ----------------- tick -----------------
        private void Update()
        {
            // Only the spawned server instance runs the behaviour; every peer, host included, runs
            // the visuals.
            if (IsSpawned && IsServer) ServerTick(Time.deltaTime);
            VisualTick(Time.deltaTime);
        }

        /// <summary>
        /// Moves the passenger according to the current state. scroll is how far the road moves
        /// past the bus this frame; at speed 10 and a frame of 0.02 s it is 0.2 units.
        /// </summary>
        private void ServerTick(float dt)
        {
            var bus = BusState.Instance; if (bus == null) return;
            stateTimer += dt;
            float scroll = bus.Speed.Value * dt;
            bool inside = BusBuilder.IsInside(transform.position);
            switch (CurrentState)
            {
                case PassengerState.Waiting:
                    // Waiting passengers are placed from road distance every tick, so the queue
                    // slides past as the bus drives. They despawn once behind z -60.
                    int si = StopIndex.Value;
                    if (si >= 0)
                    {
                        transform.position = EpisodeUtil.RoadToBusServer(WaitD(si, Slot.Value), WaitRoadX, SidewalkY);
                        transform.rotation = Quaternion.Euler(0, -90, 0);
                        if (transform.position.z < -60f) { NetworkObject.Despawn(true); return; }
                    }
                    break;
                case PassengerState.Approaching:
                    // still means a gated waypoint remains, so the passenger has not yet passed
                    // the step. Outside and still on the way, they scroll with the road, and if
                    // the bus goes above speed 2 they are left behind.
                    bool still = gates.Contains(true);
                    if (!inside && still)
                    {
                        ShiftWorld(scroll);
                        if (bus.Speed.Value > 2f) { ServerLeftBehind(); return; }
                    }
                    // While the next waypoint is the gated step and the door is closed, the
                    // passenger turns toward the door and knocks every 6 s instead of walking.
                    if ((gates.Count > 0 && gates[0] && !bus.DoorOpen.Value) && path.Count > 0)
                    {
                        // Kapıda bekliyor: yönünü zamanla kapıya çevir
                        transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(0, -90, 0), 6f * dt);
                        knockTimer += dt;
                        if (knockTimer > 6f) { knockTimer = 0; SoundRpc("knock", BusBuilder.DoorStep + new Vector3(0.3f, 1.2f, 0), 0.9f); }
                    }
                    else
                    {
                        // Yaşlı yavaş yürür
                        float spd = inside ? (Traits.Has(TraitBits.Value, Trait.Old) ? 0.9f : 1.3f) : (Traits.Has(TraitBits.Value, Trait.Old) ? 1.15f : 1.8f);
                        bool reached = FollowPath(dt, spd, bus);
                        if (reached)
                        {
                            // Snapping to InspectSpot and InspectFacing gives every inspection the
                            // same pose, whatever small drift the walk left.
                            State.Value = (int)PassengerState.AtDoor;
                            transform.position = InspectSpot;
                            transform.rotation = InspectFacing;
                            stateTimer = 0f; undecidedMoving = 0f;
                        }
                    }
                    break;
                case PassengerState.AtDoor:
                {
                    // The passenger turns to face the nearest player within 4 units, if that
                    // player is not almost on top of them, and otherwise faces the inspection
                    // direction.
                    var near = NearestPlayer(4f);
                    Quaternion faceTo = InspectFacing;
                    if (near != null)
                    {
                        Vector3 d = near.transform.position - transform.position; d.y = 0;
                        if (d.sqrMagnitude > 0.05f) faceTo = Quaternion.LookRotation(d.normalized);
                    }
                    transform.rotation = Quaternion.Slerp(transform.rotation, faceTo, 3f * dt);
                    // Otobüs yola çıktığında oyuncu karar vermemişse yolcu kendine koltuk bakıyor
                    if (bus.Speed.Value > 3f) undecidedMoving += dt; else undecidedMoving = 0f;
                    // After 5 s of driving with no decision the passenger seats themselves if a
                    // seat is free. -999 stops further attempts while the bus keeps moving; once
                    // speed drops to 3 or below the counter resets to 0 and can run again.
                    if (undecidedMoving > 5f)
                    {
                        int seat = bus.ServerFindFreeSeat();
                        if (seat >= 0) { SendToSeat(seat); CountedIn = true;
                            bus.MessageRpc($"Kimse karar vermedi. {DisplayName} kendine bir koltuk buldu..."); }
                        undecidedMoving = -999f;
                    }
                    break;
                }
                case PassengerState.Refused:
                case PassengerState.Fleeing:
                {
                    // Refused and fleeing passengers scroll with the road once outside.
                    if (!inside) ShiftWorld(scroll);
                    bool fleeing = CurrentState == PassengerState.Fleeing;
                    // Fleeing waits 1.1 s, during which clients play the morph, then runs at 5.5
                    // and despawns at the end of its route. Refused walks at 1.2 and despawns at
                    // the route end only after 25 s or behind z -40.
                    if (stateTimer > (fleeing ? 1.1f : 0f))
                    {
                        bool reached = FollowPath(dt, fleeing ? 5.5f : 1.2f, bus);
                        if (reached && (fleeing || stateTimer > 25f || transform.position.z < -40f))
                        { NetworkObject.Despawn(true); return; }
                    }
                    if (transform.position.z < -60f) { NetworkObject.Despawn(true); return; }
                    break;
                }
                case PassengerState.Leaving:
                    if (!inside) ShiftWorld(scroll);
                    // Leaving ends at the route end, behind z -60, or after more than 40 s outside
                    // since stateTimer was last reset.
                    if (FollowPath(dt, 1.6f, bus) || transform.position.z < -60f || (!inside && stateTimer > 40f))
                    { NetworkObject.Despawn(true); return; }
                    break;
                case PassengerState.Boarding:
                case PassengerState.Returning:
                    // At the end of the route the passenger becomes Seated and snaps to the seat
                    // with identity rotation. With no seat index, only the state and rotation
                    // change.
                    if (FollowPath(dt, 1.6f, bus))
                    {
                        State.Value = (int)PassengerState.Seated;
                        if (SeatIndex >= 0) transform.position = BusBuilder.SeatPosition(SeatIndex);
                        transform.rotation = Quaternion.identity;
                    }
                    break;
                case PassengerState.Seated:
                    SeatedBehaviour(dt, bus);
                    break;
                case PassengerState.Hunting:
                    HuntTick(dt, bus);
                    break;
            }
        }

        /// <summary>
        /// Moves the passenger back by the road's scroll. Only waypoints that are outside the bus
        /// and not gated are shifted, so they stay fixed to the road while inside and step
        /// waypoints stay fixed to the bus.
        /// </summary>
        private void ShiftWorld(float scroll)
        {
            if (scroll <= 0f) return;
            var p = transform.position; p.z -= scroll; transform.position = p;
            for (int i = 0; i < path.Count; i++)
                if (!BusBuilder.IsInside(path[i]) && !gates[i]) path[i] -= new Vector3(0, 0, scroll);
        }

        /// <summary>
        /// Returns true when no waypoints are left. A gated first waypoint blocks while the door is
        /// closed. Movement is horizontal at `speed`, and height follows the distance covered: a
        /// step of 0.05 over a distance of 2 covers 2.5% of the height gap.
        /// </summary>
        private bool FollowPath(float dt, float speed, BusState bus)
        {
            if (path.Count == 0) return true;
            if (gates[0] && bus != null && !bus.DoorOpen.Value) return false;
            Vector3 target = path[0];
            Vector3 pos = transform.position;
            Vector3 delta = target - pos; delta.y = 0;
            float dist = delta.magnitude;
            float step = speed * dt;
            // Within one step the passenger snaps onto the waypoint and drops it. True comes back
            // only when it was the last one, so each waypoint takes at least one frame.
            if (dist <= step)
            {
                transform.position = target;
                path.RemoveAt(0); gates.RemoveAt(0);
                return path.Count == 0;
            }
            Vector3 step2 = pos + delta / dist * step;
            step2.y = Mathf.Lerp(pos.y, target.y, step / dist);
            transform.position = step2;
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(delta / dist), 10f * dt);
            return false;
        }

        /// <summary>
        /// Seated tells: anomalies every 7–14 s pick types 0–3; innocents every 10–22 s stare (type
        /// 1) 15% of the time and otherwise glance (type 4). A stare lasts 3 s, type 3 lasts 2 s,
        /// and the rest last 1.4 s. Frozen passengers keep the timers running but send nothing.
        /// </summary>
        private void SeatedBehaviour(float dt, BusState bus)
        {
            tellTimer -= dt;
            if (tellTimer <= 0f)
            {
                var target = NearestPlayer(8f);
                // With no player within 8 units, the target is a point one unit ahead of the
                // passenger.
                Vector3 tgt = target != null ? target.transform.position + Vector3.up * 1.6f : transform.position + Vector3.forward;
                int type;
                if (IsMimic)
                {
                    tellTimer = Random.Range(7f, 14f);
                    type = Random.Range(0, 4);
                }
                else
                {
                    tellTimer = Random.Range(10f, 22f);
                    type = Random.value < 0.15f ? 1 : 4;
                }
                if (!Traits.Has(TraitBits.Value, Trait.Frozen))
                {
                    float dur = type == 3 ? 2f : (type == 1 ? 3f : 1.4f);
                    TellRpc(type, tgt, dur);
                }
            }
            if (Traits.Has(TraitBits.Value, Trait.Shifter)) ShifterTick(dt, bus);
            // Özel yolcu: süre dolunca ışıkları söndürür
            if (Special.Value == 1 && !specialDone)
            {
                specialTimer -= dt;
                if (specialTimer <= 0f)
                {
                    specialDone = true;
                    bus.LightsOn.Value = false;
                    bus.MessageRpc("Işıklar söndü. Arka taraftan ıslak ayak sesleri...");
                }
            }
            // In the dark an anomaly counts down its hunt delay and then switches to Hunting.
            // While the lights are on, the delay is re-rolled every frame, so each blackout starts
            // a fresh 1–4 s countdown.
            if (IsMimic && !bus.LightsOn.Value)
            {
                huntDelay -= dt;
                if (huntDelay <= 0f)
                {
                    State.Value = (int)PassengerState.Hunting;
                    attackTimer = 1.5f; litTimer = 0f;
                    HuntStartRpc();
                }
            }
            else huntDelay = Random.Range(1f, 4f);
        }

        /// <summary>
        /// Server-side timers. tellTimer, huntDelay and attackTimer count down; stateTimer counts
        /// up from each reset; undecidedMoving counts driving time at the door.
        /// </summary>
        private float undecidedMoving;
        private float tellTimer, attackTimer, huntDelay, litTimer;
        private float stateTimer;
        float knockTimer;
        private bool specialDone;
        private int pendingLook;

        /// <summary>
        /// When the timer runs out, the passenger waits while any living player can see them
        /// (checked with parameters 55 and 12) and tries again in 3 s. With no free seat it retries
        /// in 10 s. Otherwise it jumps to a free seat, updates SeatIndex and waits 30–50 s before
        /// the next move.
        /// </summary>
        private void ShifterTick(float dt, BusState bus)
        {
            shiftTimer -= dt;
            if (shiftTimer > 0f) return;
            // Biri bakıyorsa bekle
            foreach (var b in PlayerController.All)
            {
                if (b == null || !b.IsSpawned || b.IsDead) continue;
                if (EpisodeUtil.Sees(b, transform.position + Vector3.up * 1.2f, 55f, 12f)) { shiftTimer = 3f; return; }
            }
            int free = bus.ServerFindFreeSeat();
            if (free < 0) { shiftTimer = 10f; return; }
            SeatIndex = free;
            transform.position = BusBuilder.SeatPosition(free);
            shiftTimer = Random.Range(30f, 50f);
            SoundRpc("creak", transform.position + Vector3.up, 0.35f);
        }

        /// <summary>
        /// When the lights come back the hunter returns to its seat. Otherwise it checks whether a
        /// living player is lighting it, then either reacts to salted players or chases the nearest
        /// living player inside the bus.
        /// </summary>
        private void HuntTick(float dt, BusState bus)
        {
            if (bus.LightsOn.Value) { huntDelay = Random.Range(1f, 4f); ReturnToSeat(); return; }
            // Feneriyle ışık tutan oyuncu var mı?
            PlayerController lit = null;
            Vector3 anchor = transform.position + Vector3.up * 1.5f;
            foreach (var pl in PlayerController.All)
            {
                if (pl != null && pl.IsSpawned && !pl.IsDead && EpisodeUtil.Lights(pl, anchor, 20f, 9.0f))
                { lit = pl; break; }
            }
            if (lit != null)
            {
                // Being lit must add up to more than 1.7 s. When no one is lighting it, the total
                // drains at half speed, so lit for 1.2 s and dark for 0.4 s leaves 1.0 s, and 0.7
                // s more is needed.
                litTimer += dt;
                if (litTimer > 1.7f)
                {
                    bus.ServerStat(lit.OwnerClientId, BusState.Stat.Scares, 1);
                    CountedIn = false;
                    // A scared-off hunter counts as a catch worth 25, is no longer counted in,
                    // opens the door and flees from its aisle spot out of the bus.
                    bus.MimicsCaught.Value++; bus.Money.Value += 25;
                    // Kapıya doğru kaçar
                    ClearPath();
                    AddPt(BusBuilder.AisleAt(transform.position.z));
                    AddPt(BusBuilder.AisleFront);
                    AddExitPath(new Vector3(6f, 0, -12f));
                    if (!bus.DoorOpen.Value) bus.DoorOpen.Value = true;
                    SeatIndex = -1; stateTimer = 0f;
                    State.Value = (int)PassengerState.Fleeing;
                    RevealRpc(anchor);
                    bus.MessageRpc($"{lit.DisplayName} feneri o şeyin yüzüne tuttu: çığlık atıp karanlığa kaçtı! (+25₺)");
                }
                return;
            }
            litTimer = Mathf.Max(0f, litTimer - dt * 0.5f);
            // En yakın oyuncuya saldırır
            PlayerController victim = null;
            float best = 14f;
            Vector3 push = Vector3.zero;
            foreach (var pl in PlayerController.All)
            {
                if (pl == null || !pl.IsSpawned || pl.IsDead) continue;
                if (!BusBuilder.IsInside(pl.transform.position)) continue; // kapının dışındaki sayılmaz
                float d = Vector3.Distance(pl.transform.position, transform.position);
                if (pl.IsSalted)
                {
                    // Tuzlu oyuncudan uzaklaşır
                    if (d < 2.8f)
                    {
                        Vector3 away = transform.position - pl.transform.position; away.y = 0;
                        push += away.sqrMagnitude > 0.001f ? away.normalized : Vector3.back;
                    }
                    continue;
                }
                if (d < best) { best = d; victim = pl; }
            }
            attackTimer -= dt;
            // Tuzdaki oyuncu itiyor
            if (push != Vector3.zero)
            {
                Vector3 dir = push.normalized;
                Vector3 np = transform.position + dir * 2.2f * dt;
                np.x = Mathf.Clamp(np.x, -1.05f, 1.05f);
                np.z = Mathf.Clamp(np.z, -5.7f, 5.6f); np.y = 0;
                transform.position = np;
                return;
            }
            if (victim == null) return;
            {
                Vector3 dir = victim.transform.position - transform.position; dir.y = 0;
                if (dir.sqrMagnitude > 0.01f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir.normalized), 8f * dt);
                // The hunter closes in at 2.4 units/s until within 1.1 units, staying inside the
                // same aisle box.
                if (best > 1.1f)
                {
                    Vector3 np = transform.position + dir.normalized * 2.4f * dt;
                    np.x = Mathf.Clamp(np.x, -1.05f, 1.05f);
                    np.z = Mathf.Clamp(np.z, -5.7f, 5.6f); np.y = 0;
                    transform.position = np;
                }
                // Saldırı
                if (best < 1.4f && attackTimer <= 0f)
                {
                    // The attack has a 4 s cooldown and adds 3 to the bus damage on each hit.
                    attackTimer = 4f;
                    bus.Damage.Value += 3f;
                    if (EpisodeDirector.Instance != null)
                        EpisodeDirector.Instance.ServerHurt(victim, transform.position, 2.5f, "Karanlıktaki şey {0}'e saldırdı!");
                }
            }
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void HuntStartRpc()
        {
            // Every peer hears the screech. The fear effect applies only to a local player within
            // 6 units.
            if (SoundFx.Instance != null)
                SoundFx.Instance.PlayNamed("monster_screech", transform.position + Vector3.up * 1.5f, 1f, 1f, 20f);
            if (PlayerController.Local != null && Vector3.Distance(PlayerController.Local.transform.position, transform.position) < 6f
                && PS1Screen.Instance != null) PS1Screen.Instance.Fear = 1f;
        }

        /// <summary>
        /// Returns the spawned player strictly closer than maxDist, or null when there is none.
        /// </summary>
        private PlayerController NearestPlayer(float maxDist)
        {
            PlayerController best = null; float bd = maxDist;
            foreach (var p in PlayerController.All)
            {
                if (p == null || !p.IsSpawned) continue;
                float d = Vector3.Distance(p.transform.position, transform.position);
                if (d < bd) { bd = d; best = p; }
            }
            return best;
        }

        /// <summary>
        /// First pulls the passenger back into the aisle box. A passenger with a seat walks back as
        /// Returning and becomes Seated on arrival; one without a seat leaves the bus.
        /// </summary>
        private void ReturnToSeat()
        {
            ClearPath();
            Vector3 cur = transform.position; cur.x = Mathf.Clamp(cur.x, -1f, 1f); cur.z = Mathf.Clamp(cur.z, -5.6f, 5f); cur.y = 0f; transform.position = cur;
            if (SeatIndex >= 0)
            {
                Vector3 sp = BusBuilder.SeatPosition(SeatIndex);
                AddPt(BusBuilder.AisleAt(cur.z));
                AddPt(BusBuilder.AisleAt(sp.z));
                AddPt(sp);
                State.Value = (int)PassengerState.Returning;
            }
            else ServerStartLeaving();
        }

        /// <summary>
        /// Every peer stores the tell, and VisualTick plays it from tellTime 0 until tellDuration.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        private void TellRpc(int type, Vector3 target, float duration)
        {
            tellType = type; tellTarget = target; tellTime = 0f; tellDuration = duration;
        }

        // ----------------- görsel (her istemci) -----------------
        private Transform visualRoot;
        private float tellTime, tellDuration;
        private Vector3 tellTarget;
        /// <summary>
        /// Eases from 0 to 1 while hunting or fleeing and feeds NeckStretch.
        /// </summary>
        private float neck;
        /// <summary>
        /// rig is the rig in use; civRig is the human model; monRig is the creature, created only
        /// when it is first needed.
        /// </summary>
        private CharacterRig rig, civRig, monRig;
        private Transform[] eyes;
        private Material eyeGlowMat, eyeTraitMat;
        /// <summary>
        /// female is set by BuildVisual and is used by WalkKey and the ModelFemale fallback.
        /// </summary>
        private bool female, morphing, shadowApplied;
        private int idleVariant;
        private float idleVariantTimer;
        private Vector3 lastPos;
        private float morphT;
        private Transform puddle;
        private float dripT;
        private float puddleSize;
        /// <summary>
        /// Shared by every passenger and created on first use.
        /// </summary>
        private static Material dropMat, puddleMat;
        private Transform uvRoot;

        private static Material DropMat() { if (dropMat == null) dropMat = MatLib.Unique(new Color(0.55f, 0.65f, 0.78f), 0.35f); return dropMat; }
        private static Material PuddleMat()
        {
            // Koyu ve parlak su birikintisi
            if (puddleMat == null) { puddleMat = MatLib.Unique(new Color(0.02f, 0.025f, 0.035f), 0f); if (puddleMat.HasProperty("_Smoothness")) puddleMat.SetFloat("_Smoothness", 0.95f); }
            return puddleMat;
        }

        /// <summary>
        /// Every 0.06–0.16 s one free drop starts under a hand, the hips or the head. The left hand
        /// is chosen 35% of the time, the right hand 32.5%, and the hips and head 16.25% each.
        /// Drops fall at 9.8 and hide just above floorY.
        /// </summary>
        private void WetTick(float dt, bool standing, float floorY)
        {
            dripT -= dt;
            if (dripT <= 0f && rig != null)
            {
                dripT = Random.Range(0.06f, 0.16f);
                for (int i = 0; i < drops.Length; i++)
                {
                    if (drops[i] != null && drops[i].gameObject.activeSelf) continue;
                    if (drops[i] == null)
                    {
                        drops[i] = MatLib.VisualMat(PrimitiveType.Cube, transform, Vector3.zero,
                            new Vector3(0.012f, 0.035f, 0.012f), DropMat(), "Damla").transform;
                        drops[i].GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    }
                    Transform src = Random.value < 0.35f ? rig.LeftHand : (Random.value < 0.5f ? rig.RightHand : (Random.value < 0.5f ? rig.Hips : rig.Head));
                    Vector3 from = src != null ? src.position : visualRoot.position + Vector3.up;
                    drops[i].position = from + new Vector3(Random.Range(-0.08f, 0.08f), -0.05f, Random.Range(-0.08f, 0.08f));
                    dropVel[i] = Vector3.zero;
                    drops[i].gameObject.SetActive(true);
                    break;
                }
            }
            for (int i = 0; i < drops.Length; i++)
            {
                if (drops[i] == null || !drops[i].gameObject.activeSelf) continue;
                dropVel[i] += Vector3.down * 9.8f * dt;
                drops[i].position += dropVel[i] * dt;
                if (drops[i].position.y < floorY + 0.01f) drops[i].gameObject.SetActive(false);
            }
            if (puddle != null)
            {
                // The puddle grows toward 0.75 at 0.05/s while the passenger stands, taking 13 s
                // from 0.1, and shrinks toward 0.1 at 0.6/s while they move.
                puddleSize = Mathf.MoveTowards(puddleSize, standing ? 0.75f : 0.1f, dt * (standing ? 0.05f : 0.6f));
                puddle.localScale = new Vector3(puddleSize, 0.002f, puddleSize * 0.8f);
                puddle.position = new Vector3(visualRoot.position.x, floorY + 0.006f, visualRoot.position.z);
            }
        }

        /// <summary>
        /// Rebuilds only when the look differs from the last build, and destroys the previous root
        /// first. Without the character library the root stays empty and rig stays null, so
        /// VisualTick does nothing. Height is seeded: 1.6–1.76 for female models and 1.7–1.86 for
        /// male ones.
        /// </summary>
        private void BuildVisual(int look)
        {
            if (look == builtLook) return;
            builtLook = look;
            if (visualRoot != null) Destroy(visualRoot.gameObject);
            var rand = new System.Random(look);
            visualRoot = new GameObject("Gorsel").transform;
            visualRoot.SetParent(transform, false);
            rig = null; civRig = null; monRig = null; shadowApplied = false;
            if (!CharacterLibrary.Available) return;
            // The same model choice as ModelFemale, so the ticket name and the model agree.
            var model = Special.Value == 1 ? CharacterLibrary.Female(look) : CharacterLibrary.Passenger(look);
            female = CharacterLibrary.IsFemale(model);
            rig = CharacterRig.Spawn(model, visualRoot, (female ? 1.6f : 1.7f) + (float)rand.NextDouble() * 0.16f);
            if (rig == null) return;
            civRig = rig;
            if (Special.Value == 1) rig.Recolor(new Color(0.8f, 0.82f, 0.88f), 0.32f);
            // The Wet trait darkens and glosses the clothes and adds a puddle that WetTick then
            // resizes.
            if (Traits.Has(TraitBits.Value, Trait.Wet))
            {
                rig.Recolor(new Color(0.10f, 0.12f, 0.15f), 0.38f);
                foreach (var r in rig.Renderers)
                    if (r != null) foreach (var m in r.materials) if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.75f);
                puddle = MatLib.VisualMat(PrimitiveType.Cylinder, visualRoot, new Vector3(0, 0.006f, 0), new Vector3(0.10f, 0.002f, 0.10f), PuddleMat(), "SuBirikintisi").transform;
                puddle.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            eyeGlowMat = MatLib.Unique(new Color(1f, 0.1f, 0.05f), 4f);
            eyeTraitMat = MatLib.Unique(new Color(1f, 0.95f, 0.7f), 3f);
            // Both eyes start hidden; VisualTick shows them only for anomaly tells, the glow trait
            // or a UV reveal.
            eyes = new Transform[2];
            for (int k = 0; k < 2; k++)
            {
                var e = MatLib.VisualMat(PrimitiveType.Sphere, visualRoot, Vector3.zero,
                    new Vector3(0.030f, 0.022f, 0.022f), eyeGlowMat, "ParlayanGoz").transform;
                e.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                e.gameObject.SetActive(false); eyes[k] = e;
            }
            // The seeded starting sitting pose is an index into SitKeys; later changes while
            // seated are random.
            idleVariant = rand.Next(0, SitKeys.Length);
            rig.Anim.Play("idle", 0, 1f, -1f);
        }

        /// <summary>
        /// Creates the creature once, 1.12 times the human height (1.95 if there is no human rig),
        /// and switches which root is active. rig only points to the creature if it was actually
        /// created.
        /// </summary>
        private void SetMonster(bool on)
        {
            if (on && monRig == null)
            {
                int mi = Mathf.Abs(Look.Value);
                monRig = CharacterRig.Spawn(CharacterLibrary.Creature(mi), visualRoot, civRig != null ? civRig.Height * 1.12f : 1.95f);
                if (monRig != null) monRig.Recolor(new Color(0.18f, 0.12f, 0.12f), 0.35f);
            }
            if (monRig != null) monRig.Root.SetActive(on);
            if (civRig != null) civRig.Root.SetActive(!on);
            rig = on && monRig != null ? monRig : civRig;
        }

        private void VisualTick(float dt)
        {
            if (visualRoot == null || rig == null) return;
            bool anomalyActive = false;
            var st = CurrentState;
            int t = TraitBits.Value;

            // Done once per build: shadow casting follows NoShadow, and NoReflection moves the
            // whole visual onto the mirror's hidden layer.
            if (!shadowApplied && civRig != null)
            {
                shadowApplied = true;
                bool noShadow = Traits.Has(t, Trait.NoShadow);
                foreach (var r in civRig.Renderers) if (r != null)
                    r.shadowCastingMode = noShadow ? UnityEngine.Rendering.ShadowCastingMode.Off : UnityEngine.Rendering.ShadowCastingMode.On;
                // NoReflection: yansımada görünmesin diye ayrı katmana al
                if (Traits.Has(t, Trait.NoReflection))
                    foreach (var tr in visualRoot.GetComponentsInChildren<Transform>(true)) tr.gameObject.layer = BusMirror.HiddenLayer;
            }

            // Hızdan yürüyüş
            Vector3 cur = transform.position;
            // Speed measured from this frame's movement; the floor on dt avoids a division by zero
            // when a frame takes no time.
            float moving = (cur - lastPos).magnitude / Mathf.Max(dt, 0.0001f);
            lastPos = cur;
            bool hunting = st == PassengerState.Hunting;
            bool fleeing = st == PassengerState.Fleeing;
            neck = Mathf.MoveTowards(neck, (hunting || fleeing) ? 1f : 0f, dt * (hunting ? 1.2f : 3f));
            // Entering Hunting or Fleeing while still human starts a morph: 1.3 s, or 0.8 s when
            // fleeing, of the agony animation with jitter on the human rig. After that comes the
            // switch to the creature with a bone crack. Until the morph ends, the rest of the
            // visual update is skipped.
            if ((hunting || fleeing) && (int)st != lastSt && rig != monRig)
            { morphing = true; morphT = fleeing ? 0.8f : 1.3f;
                if (civRig != null) { SetMonster(false); civRig.Anim.PlayOnce("agony", 0.1f, 1.6f); }
            }
            else if (!hunting && !fleeing && monRig != null && rig == monRig) { SetMonster(false); morphing = false; }
            lastSt = (int)st;
            if (morphing)
            {
                morphT -= dt; rig.Jitter = 9f;
                if (morphT <= 0f) { morphing = false; SetMonster(true); if (SoundFx.Instance != null) SoundFx.Instance.PlayNamed("bone_crack", transform.position + Vector3.up * 1.4f, 1f, 1f, 15f); }
                else return;
            }
            if (rig == null) return;
            rig.Jitter = 0f;

            bool seated = false;
            // States in which the head may turn toward the local player. Refused is included only
            // so head turns stay smoothed, and is excluded from the gaze itself further down.
            bool gazeVariant = st == PassengerState.Waiting || st == PassengerState.Approaching || st == PassengerState.AtDoor || st == PassengerState.Refused;
            // Backwards and Frozen only affect the human rig, never the creature.
            bool backwards = Traits.Has(t, Trait.Backwards) && rig == civRig;
            bool frozen = Traits.Has(t, Trait.Frozen) && rig == civRig;
            Vector3 bob = Vector3.zero;
            switch (st)
            {
                case PassengerState.Waiting:
                case PassengerState.AtDoor:
                    rig.Anim.Play(IdleKey(t), 0.4f, 1f, -1f); break;
                case PassengerState.Boarding:
                case PassengerState.Leaving:
                case PassengerState.Approaching:
                case PassengerState.Refused:
                case PassengerState.Returning:
                    rig.Anim.Play(backwards ? "walk_back" : WalkKey(t), 0.25f, 0.9f, -1f); break;
                case PassengerState.Seated:
                    seated = true;
                    idleVariantTimer -= dt;
                    // Seated passengers change sitting pose every 10–24 s.
                    if (idleVariantTimer <= 0f) { idleVariantTimer = Random.Range(10f, 24f); idleVariant = Random.Range(0, SitKeys.Length); }
                    // Işıklar kapandığında olanları anlamaya çalışıyor
                    var bus = BusState.Instance;
                    // With the lights off, seated passengers play the disbelief pose. If a pose
                    // fails to play, plain idle is used instead.
                    string sk = (bus != null && bus.IsSpawned && !bus.LightsOn.Value) ? "sit_disbelief" : SitKeys[idleVariant];
                    if (!rig.Anim.Play(sk, 0.5f, 1f, -1f)) rig.Anim.Play("idle", 0.4f, 1f, -1f);
                    break;
                case PassengerState.Fleeing:
                    rig.Anim.Play("crawl_fast", 0.15f, 1.4f, -1f); break;
                case PassengerState.Hunting:
                    // Hunters bob quickly, attack within 1.7 units of the local player, run above
                    // 0.3 units/s and otherwise idle.
                    bob = new Vector3(0, Mathf.Sin(Time.time * 23f) * 0.015f, 0);
                    var near = PlayerController.Local;
                    if (near != null && Vector3.Distance(near.transform.position, transform.position) < 1.7f) rig.Anim.Play("z_attack", 0.15f, 1.2f, -1f);
                    else if (moving > 0.3f) rig.Anim.Play("z_run", 0.2f, 0.9f, -1f);
                    else rig.Anim.Play("z_idle", 0.25f, 1f, -1f);
                    break;
            }
            // A frozen passenger's animation stops everywhere except in the seat.
            if (frozen && st != PassengerState.Seated) rig.Anim.SetSpeed(0f);

            if (st == PassengerState.Waiting && StopIndex.Value >= 0)
            {
                // Waiting visuals are placed from the client's own road position each frame rather
                // than following the transform. Floating adds 0.16 in height.
                Vector3 wp = EpisodeUtil.RoadToBus(WaitD(StopIndex.Value, Slot.Value), WaitRoadX, SidewalkY);
                visualRoot.position = wp + Vector3.up * (Traits.Has(t, Trait.Floating) ? 0.16f : 0f);
                visualRoot.rotation = Quaternion.Euler(0, backwards ? 90f : -90f, 0);
            }
            else
            {
                if (Traits.Has(t, Trait.Floating) && rig == civRig && !seated)
                    bob.y += 0.16f + Mathf.Sin(Time.time * 1.3f) * 0.015f;

                // Oturuyorken kalça koltukta sabit kalsın diye her zaman yerleştir
                if (seated) rig.AlignHips(visualRoot, transform, new Vector3(0, 0.47f, -0.02f), true, dt);
                else visualRoot.localPosition = Vector3.Lerp(visualRoot.localPosition, bob, 10f * dt);
                Quaternion rotGoal = backwards && !seated ? Quaternion.Euler(0, 180, 0) : Quaternion.identity;
                visualRoot.localRotation = Quaternion.Slerp(visualRoot.localRotation, rotGoal, 10f * dt);
            }

            // Bakış
            Quaternion look = Quaternion.identity;
            // Tell gestures, with p running from 0 to 1 over the duration. Type 0 turns the head
            // up to 170° and back (170° at p 0.5). Type 1 aims at the target within ±110° yaw and
            // ±40° pitch. Type 2 jitters every frame. Type 3 only lights the eyes. Type 4 glances
            // up to 70° toward the side given by the sign of x.
            if (tellType >= 0)
            {
                tellTime += dt;
                float p = Mathf.Clamp01(tellTime / tellDuration);
                switch (tellType)
                {
                    case 0: look = Quaternion.Euler(0, Mathf.Sin(p * Mathf.PI) * 170f, 0); break;
                    case 1:
                        if (rig.Head != null)
                        {
                            Vector3 d = visualRoot.InverseTransformDirection(tellTarget - rig.Head.position);
                            float y = Mathf.Clamp(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, -110f, 110f);
                            look = Quaternion.Euler(Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(d.normalized.y, -1f, 1f)) * Mathf.Rad2Deg, -40f, 40f), y, 0);
                        }
                        break;
                    case 2: look = Quaternion.Euler(Random.Range(-15f, 15f), Random.Range(-30f, 30f), Random.Range(-25f, 25f)); break;
                    case 3: anomalyActive = true; break;
                    case 4: look = Quaternion.Euler(0, Mathf.Sin(p * Mathf.PI) * 70f * (transform.position.x > 0 ? 1f : -1f), 0); break;
                }
                if (tellTime >= tellDuration) tellType = -1;
            }
            // Dışarıdaki ve kapıdaki yolcu yerel oyuncuya bakar
            if (gazeVariant && st != PassengerState.Refused && rig.Head != null && PlayerController.Local != null && !frozen && !backwards)
            {
                bool openlyAnomaly = Traits.IsAnomaly(t);
                bool gazeNow = openlyAnomaly || (Mathf.Repeat(Time.time + (Look.Value % 7), 9f) < 3f);
                if (gazeNow)
                {
                    Vector3 d = visualRoot.InverseTransformDirection(PlayerController.Local.transform.position + Vector3.up * 1.6f - rig.Head.position);
                    look = Quaternion.Euler(Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(d.normalized.y, -1f, 1f)) * Mathf.Rad2Deg, -30f, 30f),
                                            Mathf.Clamp(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, -80f, 80f), 0);
                }
            }
            // EP: sürücüye bakıyor
            if (seated && EpLoop.ActiveAnomaly == 3 && rig.Head != null)
            {
                Vector3 d = visualRoot.InverseTransformDirection(BusBuilder.DriverSeatPos + Vector3.up * 1.5f - rig.Head.position);
                look = Quaternion.Euler(0, Mathf.Clamp(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, -120f, 120f), 0);
            }
            // Hunting and fleeing override every earlier gaze with a tilted, shaking head, and
            // Frozen then overrides everything.
            if (hunting || fleeing)
            {
                anomalyActive = true;
                look = Quaternion.Euler(Random.Range(-8f, 8f), Random.Range(-10f, 10f), 70f + Random.Range(-12f, 12f));
            }
            if (frozen) look = Quaternion.identity;
            // Smoothing is used only for stares, glances, gaze states and the driver stare; other
            // looks, such as jitter and the hunt tilt, apply instantly.
            rig.HeadExtra = (tellType == 1 || tellType == 4 || gazeVariant || EpLoop.ActiveAnomaly == 3) ? Quaternion.Slerp(rig.HeadExtra, look, 6f * dt) : look;
            // The neck stretches up to 0.25 during the hunt or flight; the LongNeck trait gives a
            // fixed 0.085 on the human rig.
            rig.NeckStretch = hunting || fleeing ? neck * 0.25f : (Traits.Has(t, Trait.LongNeck) && rig == civRig ? 0.085f : 0f);

            // Suyla kaplı: ıslak parlak/siyah giysi, damlalar, altındaki birikinti
            if (Traits.Has(t, Trait.Wet) && rig == civRig)
            {
                // The drip floor is the visual root's height without the floating offset, or the
                // transform height when seated.
                float floorY = visualRoot.position.y - (Traits.Has(t, Trait.Floating) && !seated ? 0.16f : 0f);
                if (seated) floorY = transform.position.y;
                WetTick(dt, moving < 0.2f, floorY);
            }

            // Flicker: yakınındaki ışıkları titretir
            if (Traits.Has(t, Trait.Flicker) && rig == civRig && PlayerController.Local != null
                && Vector3.Distance(PlayerController.Local.transform.position, visualRoot.position) < 7f && st != PassengerState.Refused)
            {
                flickerT -= dt;
                if (flickerT <= 0f)
                {
                    flickerT = Random.Range(1.8f, 4f);
                    float hold = Random.Range(0.25f, 0.7f);
                    bool inside = BusBuilder.IsInside(visualRoot.position);
                    if (inside) HorrorDirector.FlickerUntil = Mathf.Max(HorrorDirector.FlickerUntil, Time.time + hold);
                    else BusVisuals.DoorLightFlickerUntil = Mathf.Max(BusVisuals.DoorLightFlickerUntil, Time.time + hold);
                    if (SoundFx.Instance != null) SoundFx.Instance.PlayNamed("light_buzz", inside ? new Vector3(0, 2.3f, visualRoot.position.z) : BusBuilder.DoorOutside + Vector3.up * 3f, 0.35f, Random.Range(0.9f, 1.2f), 10f);
                }
            }

            // UV: anomalinin üstündeki izleri gösterir
            bool uvReveal = false;
            var loc = PlayerController.Local;
            // The UV marks show only while the local player's UV light is on and the human rig of
            // a non-fleeing anomaly is in view, checked at the chest or at 70% of the height.
            if (loc != null && loc.UvActive && rig == civRig && Traits.IsAnomaly(t) && st != PassengerState.Fleeing)
            {
                Vector3 chestP = rig.Chest != null ? rig.Chest.position : visualRoot.position + Vector3.up * rig.Height * 0.7f;
                uvReveal = EpisodeUtil.Sees(loc, chestP, 28f, 11f);
            }
            SetUvMarks(uvReveal);

            // Gözler: anomalide kırmızı, GlowEyes özelliğinde sarımsı, UV altında mor
            bool glow = Traits.Has(t, Trait.GlowEyes) && rig == civRig && st != PassengerState.Fleeing;
            if (eyes != null)
            {
                // Eyes show for anomaly effects, the glow trait or a UV reveal.
                bool show = anomalyActive || glow || uvReveal;
                foreach (var e in eyes) if (e.gameObject.activeSelf != show) e.gameObject.SetActive(show);
                if (show)
                {
                    Material eyeMat = anomalyActive ? eyeGlowMat : eyeTraitMat;
                    float boost = 1f;
                    // Glowing eyes shine at 5 with a flashlight on the face, at 0.25 in a lit bus
                    // once seated or inside, and at 1.4 otherwise.
                    if (glow && !anomalyActive)
                    {
                        var viewer = PlayerController.Local;
                        // Fener yüzüne tutulursa daha parlak
                        boost = (viewer != null && viewer.FlashOn.Value && rig.Head != null
                            && EpisodeUtil.Sees(viewer, rig.Head.position, 22f, 12f))
                            ? 5f :
                            ((EpisodeUtil.BusLit() && !gazeVariant) ? 0.25f : 1.4f);
                    }
                    // Anomaly red beats everything; a UV reveal turns non-anomaly glow purple. The
                    // color goes on the chosen material, which is then given to both eyes.
                    Color emi = anomalyActive ? new Color(1f, 0.1f, 0.05f) * 4f
                              : (glow ? new Color(1f, 0.95f, 0.7f) * boost
                              : new Color(0.75f, 0.35f, 1f) * 4f);
                    if (uvReveal && !anomalyActive) emi = new Color(0.75f, 0.35f, 1f) * 4f;
                    eyeMat.SetColor("_EmissionColor", emi);
                    foreach (var e in eyes)
                    {
                        var r = e.GetComponent<Renderer>();
                        if (r.sharedMaterial != eyeMat) r.sharedMaterial = eyeMat;
                    }
                }
            }
        }

        /// <summary>
        /// Creates the three mark quads only once, with a quiet buzz that only plays at that first
        /// creation, and later just toggles the root.
        /// </summary>
        private void SetUvMarks(bool on)
        {
            if (!on)
            {
                if (uvRoot != null && uvRoot.gameObject.activeSelf) uvRoot.gameObject.SetActive(false);
                return;
            }
            if (uvRoot == null)
            {
                uvRoot = new GameObject("UvIzleri").transform;
                uvRoot.SetParent(visualRoot, false);
                var mat = MatLib.Cutout("handprint", new Color(0.82f, 0.45f, 1f), 1.8f, 0.2f);
                for (int i = 0; i < uvQuads.Length; i++)
                    uvQuads[i] = MatLib.Quad(uvRoot, Vector3.zero, i == 2 ? new Vector2(0.16f, 0.16f) : new Vector2(0.24f, 0.24f), mat, 0f, "UvIz").transform;
                if (SoundFx.Instance != null) SoundFx.Instance.PlayNamed("light_buzz", visualRoot.position + Vector3.up, 0.2f, 1.8f, 6f);
            }
            if (!uvRoot.gameObject.activeSelf) uvRoot.gameObject.SetActive(true);
        }

        /// <summary>
        /// Places the marks on the posed rig: a chest mark facing forward, a back mark facing back,
        /// and a smaller forehead mark just above the eyes.
        /// </summary>
        private void PlaceUvMarks()
        {
            if (uvRoot == null || !uvRoot.gameObject.activeSelf || rig == null) return;
            Vector3 f = visualRoot.forward, u = visualRoot.up;
            Vector3 chest = rig.Chest != null ? rig.Chest.position : visualRoot.position + u * rig.Height * 0.7f;
            uvQuads[0].position = chest + f * 0.17f + u * 0.02f;  // göğüs
            uvQuads[0].rotation = Quaternion.LookRotation(-f, u) * Quaternion.Euler(0, 0, 20f);
            uvQuads[1].position = chest - f * 0.17f - u * 0.08f;  // sırt
            uvQuads[1].rotation = Quaternion.LookRotation(f, u) * Quaternion.Euler(0, 0, -35f);
            Vector3 hp = rig.Head != null ? rig.EyeCenter + u * 0.06f : chest + u * 0.4f;
            uvQuads[2].position = hp + f * 0.06f;                 // alın
            uvQuads[2].rotation = Quaternion.LookRotation(-f, u);
        }

        /// <summary>
        /// Waiting idle animations in priority order: crying, phone, nervous or drunk, tired or
        /// old, then plain.
        /// </summary>
        private static string IdleKey(int t)
        {
            if (Traits.Has(t, Trait.Crying)) return "crying";
            if (Traits.Has(t, Trait.Phone)) return "texting";
            if (Traits.Has(t, Trait.Nervous) || Traits.Has(t, Trait.Drunk)) return "idle_nervous";
            if (Traits.Has(t, Trait.Tired) || Traits.Has(t, Trait.Old)) return "sad";
            return "idle";
        }
        /// <summary>
        /// Drunk beats Old; otherwise the walk follows the model's gender.
        /// </summary>
        private string WalkKey(int t)
        {
            if (Traits.Has(t, Trait.Drunk)) return "drunk_walk";
            if (Traits.Has(t, Trait.Old)) return "walk_old";
            return female ? "walk_f" : "walk";
        }
        /// <summary>
        /// Sitting poses chosen by idleVariant; a failed play falls back to idle in VisualTick.
        /// </summary>
        private static readonly string[] SitKeys = { "sit", "sit_breath", "sit_fidget", "sit_wait", "sit_talk", "sit_lean" };

        /// <summary>
        /// Runs after all Update calls each frame, so the UV marks and eyes use this frame's rig
        /// pose.
        /// </summary>
        private void LateUpdate()
        {
            if (rig == null) return;
            PlaceUvMarks();
            // Gözleri kafa kemiğine göre hizala
            if (eyes != null && rig.Head != null && eyes[0].gameObject.activeSelf)
            {
                var head = rig.Head;
                Vector3 ec = rig.EyeCenter;
                // Eye spacing scales with height: 0.033 at 1.75, about 0.030 at 1.6.
                float f = rig.Height / 1.75f;
                eyes[0].position = ec - visualRoot.right * 0.033f * f;
                eyes[1].position = ec + visualRoot.right * 0.033f * f;
                eyes[0].rotation = eyes[1].rotation = head.rotation;
            }
        }
    }
}
