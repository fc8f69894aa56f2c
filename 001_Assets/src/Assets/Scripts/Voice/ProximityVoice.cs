/*
 * Connects the local player to a Vivox positional voice channel for a session, controls microphone
 * mute, and keeps Vivox updated with the listener's position so nearby players are heard louder.
 * JoinChannel initializes Vivox, logs in anonymously if needed, then joins a channel named after
 * the sanitized session id, using the inspector distance and fade fields. The inChannel flag, set
 * only after a successful join, gates Update, ToggleMute and LeaveChannel. StatusText holds a
 * short state string that other code can show.
 */
using System;
using UnityEngine;
using Unity.Services.Core;
using Unity.Services.Authentication;
using Unity.Services.Vivox;

namespace SonDurak
{
    /// <summary>
    /// Uzamsal (proximity) sesli sohbet — Vivox.
    /// Her oyuncunun sesi, KENDI 3-D bedeninden akar; diğerlerine, konumları
    /// o bedene YAKIN OLDUĞUNDA duyulur. Böylece Discord-tarzı: yakındaki
    /// konuşur, uzaktakilerin sesi sönüp kaybolur.
    /// </summary>
    public class ProximityVoice : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so the most recently awakened instance wins.
        /// </summary>
        public static ProximityVoice Instance { get; private set; }

        /// <summary>Bu mesafenin ötesinde ses duyulmaz.</summary>
        public int audibleDistance = 14;
        /// <summary>Tam ses duyma mesafesi (yakın).</summary>
        public int conversationalDistance = 1;
        [Range(0.1f, 2f)] public float fadeIntensity = 1f;

        public string StatusText { get; private set; } = "Ses: kapalı";
        public bool Muted { get; private set; }

        /// <summary>
        /// Static, so it is shared by every instance; it is set only after InitializeAsync
        /// succeeds, so a failed initialization is retried on the next join.
        /// </summary>
        private static bool vivoxInitialized;
        private string channel;
        private bool inChannel;

        private void Awake() { Instance = this; }

        /// <summary>Oturum koduna göre pozisyonel kanala bağlan.</summary>
        public async void JoinChannel(string sessionId)
        {
            try
            {
                StatusText = "Ses: bağlanıyor...";
                if (!vivoxInitialized)
                {
                    await VivoxService.Instance.InitializeAsync();
                    vivoxInitialized = true;
                }
                if (!VivoxService.Instance.IsLoggedIn)
                {
                    // Anonymous login.
                    await VivoxService.Instance.LoginAsync(new LoginOptions());
                }

                // For example, session "Room 7!" becomes channel "sondurak_Room7".
                channel = "sondurak_" + Sanitize(sessionId);
                // The inspector values are read only here, so changing them after joining does not
                // affect the current channel.
                var chanProps = new Channel3DProperties(audibleDistance, conversationalDistance,
                    fadeIntensity, AudioFadeModel.InverseByDistance);
                await VivoxService.Instance.JoinPositionalChannelAsync(
                    channel, ChatCapability.AudioOnly, chanProps);

                inChannel = true;
                Muted = false;
                VivoxService.Instance.UnmuteInputDevice();
                StatusText = "Mikrofon: AÇIK [M]";
            }
            catch (Exception e)
            {
                // A failure at any step leaves inChannel false, so position updates and mute
                // toggling stay disabled.
                inChannel = false;
                StatusText = "Ses yok (rehbere bak)";
                Debug.LogWarning("[SonDurak] Sesli sohbete bağlanılamadı: " + e);
            }
        }

        public async void LeaveChannel()
        {
            if (!inChannel) return;
            // The flag is cleared before the await, so Update stops sending positions at once and
            // a repeated call returns early; all channels are left, not just this one.
            inChannel = false;
            StatusText = "Ses: kapalı";
            try { await VivoxService.Instance.LeaveAllChannelsAsync(); }
            catch (Exception e) { Debug.LogWarning(e); }
        }

        /// <summary>'M' — mikrofonu aç/kapat.</summary>
        public void ToggleMute()
        {
            if (!inChannel) return;
            try
            {
                Muted = !Muted;
                if (Muted) VivoxService.Instance.MuteInputDevice();
                else VivoxService.Instance.UnmuteInputDevice();
                StatusText = Muted ? "Mikrofon: KAPALI [M]" : "Mikrofon: AÇIK [M]";
            }
            catch (Exception e) { Debug.LogWarning(e); }
        }

        // Bedenin konumunu Vivox'a bildir — proximity bununla çalışır.
        private float nextPosUpdate;
        private void Update()
        {
            if (!inChannel) return;
            var local = PlayerController.Local;
            if (local == null) return;
            // nextPosUpdate starts at 0, so the first update is sent immediately and later ones at
            // most every 0.3 seconds.
            if (Time.time < nextPosUpdate) return; // saniyede ~3 güncelleme yeter
            nextPosUpdate = Time.time + 0.3f;
            try
            {
                // Pozisyon, dinleyicinin KULAK noktasından (kameradan) ölçülür;
                // kamera yoksa bedenin kendisinden.
                var voice = (Camera.main != null)
                    ? Camera.main.transform.gameObject
                    : local.gameObject;
                VivoxService.Instance.Set3DPosition(voice, channel, true);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Keeps only ASCII letters, digits, '_' and '-', then cuts the result to 40 characters.
        /// Null, empty or fully stripped input such as "!!!" becomes "oda".
        /// </summary>
        private static string Sanitize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "oda";
            var sb = new System.Text.StringBuilder();
            foreach (char c in s)
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
                    (c >= '0' && c <= '9') || c == '_' || c == '-')
                    sb.Append(c);
            string r = sb.ToString();
            if (r.Length > 40) r = r.Substring(0, 40);
            return r.Length == 0 ? "oda" : r;
        }
    }
}
