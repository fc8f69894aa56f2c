using System;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SonDurak
{
    /// <summary>
    /// Test oturumu kaydı. SADECE geliştirme yapısında ({Debug.isDebugBuild}) ve editör dışında çalışır —
    /// oyuncuya giden derlemede {On}==false, tüm çağrılar boş döner.
    /// Her satıra o anki araç durumu (mesafe, konum, hız, hasar, kasa) eklenir.
    /// </summary>
    public static class TestLog
    {
        /// <summary>Editörde kayıt tutmuyoruz — Unity'nin kendi günlüğü zaten var ve proje kökü editör için uygun değil.</summary>
        public static bool On => !off && Debug.isDebugBuild && !Application.isEditor;
        private static string path;
        private static bool off;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Hook()
        {
            // This is the same build check as On, so the hooks below exist only where Log can
            // write.
            if (!Debug.isDebugBuild || Application.isEditor) return; // oyuncuya giden yapı + editör: dokunma

            // Arka plandayken oyun devam etsin ve girdi okunmaya devam etsin.
            Application.runInBackground = true;
            // Setting the background input behaviour may throw. The failure is only logged and the
            // hook carries on.
            try { InputSystem.settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus; }
            catch (Exception e) { Debug.LogWarning(e.Message); }

            // Only errors and exceptions are copied to the file, with just the first stack line
            // each.
            Application.logMessageReceived += (msg, stack, type) =>
            {
                if (type == LogType.Exception || type == LogType.Error)
                    Log($"HATA {type}: {msg}\n    {(stack ?? "").Split('\n')[0]}");
            };
        }

        public static void Log(string msg)
        {
            if (!On) return;
            try
            {
                // The first call of a session creates or overwrites the file two folders above
                // Application.dataPath.
                if (path == null)
                {
                    path = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "..", "test_log.txt"));
                    File.WriteAllText(path, $"--- Son Durak test kaydı {DateTime.Now:yyyy-MM-dd HH:mm:ss} v1.0\n");
                }
                var bs = BusState.Instance;
                // Without a spawned BusState the context is just "-".
                var ctx = (bs != null && bs.IsSpawned)
                    ? $"D={bs.Distance.Value:F0} X={bs.BusX.Value:F2} v={bs.Speed.Value:F1} hasar={bs.Damage.Value:F0} kasa={bs.Money.Value}"
                    : "-";
                File.AppendAllText(path, $"{Time.time:F1} [{ctx}] {msg}\n");
            }
            // Dosya yazılamıyorsa ısrar etmeyiz, kayıt bu oturum için kapanır.
            catch { off = true; }
        }
    }
}
