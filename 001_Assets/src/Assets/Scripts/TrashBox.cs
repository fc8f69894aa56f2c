/*
 * Sorting bin that accepts one TrashType. Its trigger volume registers and unregisters nearby
 * players with their PlayerItemHandler. ProcessItem runs on the server: it checks the item's Trash
 * type, plays the correct or wrong animation on every client, and either awards money with a
 * success sound or records a penalty.
 */
using Unity.Netcode;
using UnityEngine;

[RequireComponent(typeof(NetworkObject))]
public class TrashBox : NetworkBehaviour
{
    [Header("Settings")]
    [SerializeField] private TrashType acceptedType;

    [Header("Animation")]
    [SerializeField] private Animator animator;
    [SerializeField] private string correctTrigger = "Correct";
    [SerializeField] private string wrongTrigger = "Wrong";

    [Header("Audio")]
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private AudioClip successSound;

    /// <summary>
    /// Uses GetComponentInParent so a hit on any child collider of a player still finds its
    /// handler.
    /// </summary>
    private void OnTriggerEnter(Collider other)
    {
        PlayerItemHandler player = other.GetComponentInParent<PlayerItemHandler>();

        if (player != null)
            player.SetNearbyBox(this);
    }

    private void OnTriggerExit(Collider other)
    {
        PlayerItemHandler player = other.GetComponentInParent<PlayerItemHandler>();

        if (player != null)
            player.RemoveNearbyBox(this);
    }

    /// <summary>
    /// Returns false off the server, for a null item, or for an item without Trash. Any Trash item
    /// returns true whether it was sorted correctly or not, so true means handled, not correct.
    /// </summary>
    public bool ProcessItem(NetworkObject itemObject)
    {
        if (!IsServer || itemObject == null)
            return false;

        Trash trash = itemObject.GetComponent<Trash>();

        if (trash == null)
            return false;

        bool isCorrect = trash.Type == acceptedType;

        PlayAnimationClientRpc(isCorrect);

        if (isCorrect)
        {
            if (MoneyManager.Instance != null)
            {
                // A correct item awards a fixed 10.
                MoneyManager.Instance.AddMoney(10);
            }
            else
            {
                Debug.LogError("MoneyManager.Instance не найден!");
            }

            PlaySuccessSoundClientRpc();
        }
        else
        {
            if (PenaltyManager.Instance != null)
                PenaltyManager.Instance.AddPenalty();
        }

        return true;
    }

    /// <summary>
    /// ClientRpc methods run on every client, so all players hear the sound and see the animation.
    /// </summary>
    [ClientRpc]
    private void PlaySuccessSoundClientRpc()
    {
        if (audioSource != null && successSound != null)
        {
            audioSource.PlayOneShot(successSound);
        }
    }
    [ClientRpc]
    private void PlayAnimationClientRpc(bool correct)
    {
        if (animator == null)
            return;

        animator.SetTrigger(correct ? correctTrigger : wrongTrigger);
    }
}
