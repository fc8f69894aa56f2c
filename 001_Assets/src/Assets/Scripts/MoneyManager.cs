/*
 * Holds the team's money in a server-written network variable that every peer can read, and
 * mirrors it into a text label on each peer. Other code reaches it through the static Instance,
 * which is set on spawn and cleared on despawn. AddMoney and RemoveMoney act only on the server
 * and ignore zero or negative amounts.
 */
using TMPro;
using Unity.Netcode;
using UnityEngine;

[RequireComponent(typeof(NetworkObject))]
public class MoneyManager : NetworkBehaviour
{
    [Header("UI")]
    [SerializeField]
    private TMP_Text moneyText;

    private readonly NetworkVariable<int> money =
        new NetworkVariable<int>(
            0,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

    public static MoneyManager Instance
    {
        get;
        private set;
    }

    public int Money => money.Value;

    public override void OnNetworkSpawn()
    {
        Instance = this;

        money.OnValueChanged +=
            OnMoneyChanged;

        // The current value is drawn at spawn because otherwise the label updates only from the
        // change callback.
        UpdateUI(money.Value);
    }

    public void AddMoney(int amount)
    {
        if (!IsServer)
            return;

        if (amount <= 0)
            return;

        money.Value += amount;
    }
    public void RemoveMoney(int amount)
    {
        if (!IsServer)
        {
            return;
        }

        if (amount <= 0)
        {
            return;
        }

        // Clamped at zero: removing 30 from 20 leaves 0, not -10.
        money.Value = Mathf.Max(
            0,
            money.Value - amount);
    }

    private void OnMoneyChanged(
        int previousValue,
        int newValue)
    {
        UpdateUI(newValue);
    }

    private void UpdateUI(int value)
    {
        if (moneyText != null)
        {
            moneyText.text = value + "$";
        }
    }

    public override void OnNetworkDespawn()
    {
        money.OnValueChanged -=
            OnMoneyChanged;

        if (Instance == this)
            Instance = null;
    }
}
