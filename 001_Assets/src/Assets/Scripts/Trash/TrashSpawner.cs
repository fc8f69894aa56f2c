/*
 * Runs two endless coroutines on the server only, spawning networked trash at one spawn point.
 * Regular random prefabs come at intervals that shrink from 20 s to 8 s over 1800 s. A special
 * prefab comes every 120 s, and each successful special spawn plays a sound on all clients.
 */
using Unity.Netcode;
using UnityEngine;

[RequireComponent(typeof(NetworkObject))]
public class TrashSpawner : NetworkBehaviour
{
    [Header("Spawn")]
    [SerializeField] private Transform spawnPoint;
    [SerializeField] private GameObject[] trashPrefabs;

    [Header("Special Trash")]
    [SerializeField] private GameObject specialTrashPrefab;
    [SerializeField] private AudioSource specialSpawnAudio;
    [SerializeField] private AudioClip specialSpawnSound;

    private const float StartInterval = 20f;
    private const float EndInterval = 8f;
    private const float RoundDuration = 1800f;
    private const float SpecialSpawnInterval = 120f;
    private const float RandomIntervalMultiplier = 0.15f;

    private float roundStartTime;

    public override void OnNetworkSpawn()
    {
        // Clients never start the routines and only receive the spawned objects through Netcode.
        if (!IsServer) return;

        roundStartTime = Time.time;

        StartCoroutine(NormalSpawnRoutine());
        StartCoroutine(SpecialSpawnRoutine());
    }

    private System.Collections.IEnumerator NormalSpawnRoutine()
    {
        while (true)
        {
            float elapsed = Time.time - roundStartTime;
            // Example: after 900 s, t is 0.5, so the base interval is 14 s; from 1800 s on it
            // stays at 8 s.
            float t = Mathf.Clamp01(elapsed / RoundDuration);
            float interval = Mathf.Lerp(StartInterval, EndInterval, t);

            // Adds up to ±15% jitter, so a 14 s base becomes anywhere from 11.9 to 16.1 s.
            interval *= Random.Range(0.85f, 1.15f);

            // The wait comes before spawning, so the first trash appears one interval after spawn,
            // not immediately.
            yield return new WaitForSeconds(interval);

            SpawnRandomTrash();
        }
    }

    private System.Collections.IEnumerator SpecialSpawnRoutine()
    {
        while (true)
        {
            yield return new WaitForSeconds(SpecialSpawnInterval);

            if (specialTrashPrefab == null) continue;
            if (SpawnTrash(specialTrashPrefab)) PlaySpecialSpawnSoundClientRpc();
        }
    }

    private void SpawnRandomTrash()
    {
        if (trashPrefabs == null || trashPrefabs.Length == 0) return;

        // Starts at a random slot and walks forward with wraparound, spawning the first non-null
        // prefab found.
        int start = Random.Range(0, trashPrefabs.Length);

        for (int i = 0; i < trashPrefabs.Length; i++)
        {
            int index = (start + i) % trashPrefabs.Length;

            if (trashPrefabs[index] != null)
            {
                SpawnTrash(trashPrefabs[index]);
                return;
            }
        }
    }

    private bool SpawnTrash(GameObject prefab)
    {
        if (spawnPoint == null || prefab == null) return false;

        GameObject go = Instantiate(
            prefab,
            spawnPoint.position,
            Random.rotation
        );

        if (!go.TryGetComponent(out NetworkObject no))
        {
            // A prefab without a NetworkObject is destroyed and reported as a failure, so no
            // special sound plays for it.
            Destroy(go);
            return false;
        }

        no.Spawn();

        return true;
    }

    [ClientRpc]
    private void PlaySpecialSpawnSoundClientRpc()
    {
        if (specialSpawnAudio != null && specialSpawnSound != null)
            specialSpawnAudio.PlayOneShot(specialSpawnSound);
    }
}
