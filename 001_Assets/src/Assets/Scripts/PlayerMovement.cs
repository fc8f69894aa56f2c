/*
 * Drives an owner-controlled, gravity-free jetpack flyer. Update reads mouse look and movement
 * keys into fields, and FixedUpdate turns them into rotation, a constant lift, fuel-limited thrust
 * and a speed cap on the Rigidbody. Fuel and the jetpack-sound flag are network variables that
 * only the owner writes and every peer reads. LateUpdate runs on every peer, so remote players
 * also hear the owner's jetpack. OnNetworkSpawn and OnNetworkDespawn switch input, cursor lock,
 * camera and listener on and off for the owning client only.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

[RequireComponent(typeof(Rigidbody))]
public class PlayerMovement : NetworkBehaviour
{
    [Header("Input")]
    [SerializeField] private InputActionReference moveAction;
    [SerializeField] private InputActionReference lookAction;
    [SerializeField] private InputActionReference ascendAction;
    [SerializeField] private InputActionReference descendAction;

    [Header("Camera")]
    [SerializeField] private Transform cameraPivot;
    [SerializeField] private Camera playerCamera;

    [Header("Look")]
    [SerializeField] private float mouseSensitivity = 0.08f;

    [Header("Jetpack")]
    [SerializeField] private float thrustAcceleration = 5f;
    [SerializeField] private float upwardAcceleration = 0.5f;
    [SerializeField] private float maxSpeed = 20f;

    [Header("Fuel")]
    [SerializeField] private float maxFuel = 100f;
    [SerializeField] private float fuelConsumptionRate = 20f;
    [SerializeField] private float fuelRecoveryRate = 10f;

    [Header("Jetpack Sound")]
    [SerializeField] private AudioSource jetpackAudio;
    [SerializeField] private float soundFadeSpeed = 5f;

    [Header("UI")]
    [SerializeField] private Canvas fuelCanvas;
    [SerializeField] private Image fuelFill;

    /// <summary>
    /// Written by the owner only when its value changes, and read in LateUpdate on every peer to
    /// fade the looping jetpack sound.
    /// </summary>
    private NetworkVariable<bool> jetpackAudioActive = new NetworkVariable<bool>(
        false,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Owner
    );
    /// <summary>
    /// Holds the remaining fuel, from 0 to maxFuel. The starting value of 100 is replaced with
    /// maxFuel when the owner spawns.
    /// </summary>
    public NetworkVariable<float> PackFuel = new NetworkVariable<float>(
        100f,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Owner
    );
    private Rigidbody rb;
    /// <summary>
    /// Accumulated free-look orientation with no pitch clamp. It is applied to the body each
    /// physics step by ApplyRotation.
    /// </summary>
    private Quaternion lookRotation;
    private Vector3 moveDirection;
    private float verticalInput;

    private const float InputThreshold = 0.01f;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        // Gravity is off, and ApplyUpwardForce adds its own small constant lift instead.
        rb.useGravity = false;
        rb.linearDamping = 0.15f;
        rb.angularDamping = 5f;
        rb.interpolation = RigidbodyInterpolation.Interpolate;

        if (jetpackAudio != null)
        {
            jetpackAudio.loop = true;
            jetpackAudio.playOnAwake = false;
            jetpackAudio.volume = 0f;
            jetpackAudio.spatialBlend = 1f;
        }
    }

    /// <summary>
    /// Only the owner keeps its fuel canvas, camera and AudioListener. Disabling them on remote
    /// copies leaves each client with a single active camera and listener.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        if (fuelCanvas != null)
            fuelCanvas.enabled = IsOwner;

        if (IsOwner)
            PackFuel.Value = maxFuel;

        if (!IsOwner)
        {
            if (playerCamera != null)
            {
                playerCamera.enabled = false;
                AudioListener listener = playerCamera.GetComponent<AudioListener>();
                if (listener != null)
                    listener.enabled = false;
            }
            return;
        }

        // Seeds the look rotation from the current body rotation and zeroes the pivot, so the
        // camera starts aligned with the body.
        lookRotation = rb.rotation.normalized;
        cameraPivot.localRotation = Quaternion.identity;
        moveAction.action.Enable();
        lookAction.action.Enable();
        ascendAction.action.Enable();
        descendAction.action.Enable();
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    private void Update()
    {
        if (!IsOwner)
            return;

        // While paused, the sound flag is cleared and input is not read. FixedUpdate also skips
        // its work, so no thrust, fuel use or recovery happens.
        if (PauseMenu.IsPaused)
        {
            jetpackAudioActive.Value = false;
            return;
        }

        ReadLookInput();
        ReadMovementInput();
        UpdateFuelUI();
    }

    /// <summary>
    /// Yaw turns around the look rotation's own up axis, then pitch turns around the new local
    /// right axis, so the player can roll freely in space. With a sensitivity of 0.08, a delta of
    /// 10 turns about 0.8 degrees. Normalizing keeps floating-point drift from deforming the
    /// quaternion.
    /// </summary>
    private void ReadLookInput()
    {
        Vector2 mouseDelta = lookAction.action.ReadValue<Vector2>();

        Vector3 worldUp = lookRotation * Vector3.up;
        lookRotation = Quaternion.AngleAxis(mouseDelta.x * mouseSensitivity, worldUp) * lookRotation;

        Vector3 localRight = lookRotation * Vector3.right;
        lookRotation = Quaternion.AngleAxis(-mouseDelta.y * mouseSensitivity, localRight) * lookRotation;

        lookRotation = lookRotation.normalized;
    }

    /// <summary>
    /// Directions come from cameraPivot, so forward follows the current look. Clamping keeps a
    /// diagonal of (1,1), length about 1.41, at 1, so diagonals are no faster. Pressing ascend and
    /// descend together gives 0.
    /// </summary>
    private void ReadMovementInput()
    {
        Vector2 input = moveAction.action.ReadValue<Vector2>();

        Vector3 moveDir = cameraPivot.forward * input.y + cameraPivot.right * input.x;
        moveDirection = Vector3.ClampMagnitude(moveDir, 1f);

        float up = ascendAction.action.IsPressed() ? 1f : 0f;
        float down = descendAction.action.IsPressed() ? 1f : 0f;
        verticalInput = up - down;
    }

    private void FixedUpdate()
    {
        if (!IsOwner || PauseMenu.IsPaused)
            return;

        // Runs only on the owner, which applies rotation, lift, thrust and the speed cap to its
        // own Rigidbody.
        ApplyRotation();
        ApplyUpwardForce();
        ApplyJetpack();
        LimitSpeed();
    }

    private void LateUpdate()
    {
        if (!IsSpawned || jetpackAudio == null)
            return;

        UpdateJetpackSound(jetpackAudioActive.Value);
    }

    private void ApplyRotation()
    {
        // Zeroing angular velocity stops collisions from spinning the body away from the look
        // rotation.
        rb.angularVelocity = Vector3.zero;
        rb.MoveRotation(lookRotation);
    }

    private void ApplyUpwardForce()
    {
        rb.AddForce(Vector3.up * upwardAcceleration, ForceMode.Acceleration);
    }

    /// <summary>
    /// Planar and vertical input are combined and clamped to length 1, so moveAmount is in 0..1.
    /// With a rate of 20, full input and a 0.02 step, 0.4 fuel is needed. If only 0.1 remains,
    /// fuelRatio is 0.25, so thrust drops to a quarter and fuel reaches 0.
    /// </summary>
    private void ApplyJetpack()
    {
        Vector3 direction = moveDirection + Vector3.up * verticalInput;
        direction = Vector3.ClampMagnitude(direction, 1f);

        float moveAmount = direction.magnitude;
        bool shouldPlaySound = moveAmount > InputThreshold && PackFuel.Value > 0f;

        // The network variable is written only on a change, so it is not marked dirty every
        // physics step.
        if (jetpackAudioActive.Value != shouldPlaySound)
            jetpackAudioActive.Value = shouldPlaySound;

        if (shouldPlaySound)
        {
            float fuelNeeded = fuelConsumptionRate * moveAmount * Time.fixedDeltaTime;
            float fuelUsed = Mathf.Min(PackFuel.Value, fuelNeeded);
            float fuelRatio = fuelNeeded > 0f ? fuelUsed / fuelNeeded : 1f;

            rb.AddForce(direction * thrustAcceleration * fuelRatio, ForceMode.Acceleration);
            PackFuel.Value -= fuelUsed;
            return;
        }

        // Fuel recovers only with no input. Holding input on an empty tank gives neither thrust
        // nor recovery.
        if (moveAmount <= InputThreshold)
            RecoverFuel();
    }

    /// <summary>
    /// Fades toward 0.06 at soundFadeSpeed per second, then stops the source only once the volume
    /// reaches 0, so the sound never cuts off abruptly.
    /// </summary>
    private void UpdateJetpackSound(bool shouldPlay)
    {
        float targetVolume = shouldPlay ? 0.06f : 0f;
        jetpackAudio.volume = Mathf.MoveTowards(
            jetpackAudio.volume,
            targetVolume,
            soundFadeSpeed * Time.deltaTime
        );

        if (shouldPlay && !jetpackAudio.isPlaying)
            jetpackAudio.Play();

        if (!shouldPlay && jetpackAudio.volume <= 0f)
        {
            jetpackAudio.volume = 0f;

            if (jetpackAudio.isPlaying)
                jetpackAudio.Stop();
        }
    }

    /// <summary>
    /// With defaults this adds 0.2 per 0.02 step, refilling an empty tank in 10 seconds, capped at
    /// maxFuel.
    /// </summary>
    private void RecoverFuel()
    {
        PackFuel.Value = Mathf.Min(
            maxFuel,
            PackFuel.Value + fuelRecoveryRate * Time.fixedDeltaTime
        );
    }

    private void LimitSpeed()
    {
        // Compares squared values to avoid a square root, then rescales to maxSpeed while keeping
        // the direction.
        if (rb.linearVelocity.sqrMagnitude > maxSpeed * maxSpeed)
            rb.linearVelocity = rb.linearVelocity.normalized * maxSpeed;
    }

    private void UpdateFuelUI()
    {
        if (fuelFill == null)
            return;

        // Guards against dividing by zero when maxFuel is 0.
        fuelFill.fillAmount = maxFuel > 0f
            ? PackFuel.Value / maxFuel
            : 0f;
    }
    /// <summary>
    /// Called by the server (see Trash) and delivered to the owning client, which simulates this
    /// player's Rigidbody.
    /// </summary>
    [Rpc(SendTo.Owner)]
    public void ApplyKnockbackRpc(Vector3 impulse)
    {
        if (!IsOwner)
            return;

        rb.AddForce(impulse, ForceMode.Impulse);
    }

    /// <summary>
    /// Undoes the owner-only setup from OnNetworkSpawn, disabling input and releasing the cursor.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        if (!IsOwner)
            return;

        if (jetpackAudio != null)
            jetpackAudio.Stop();

        moveAction.action.Disable();
        lookAction.action.Disable();
        ascendAction.action.Disable();
        descendAction.action.Disable();
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }
}
