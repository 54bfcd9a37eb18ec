// Stand-in for the game's ENT_Player (the local player) so the plug-in runs outside the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The player. The host builds its body, controller, camera and hands.</summary>
public class ENT_Player : GameEntity
{
    public static ENT_Player playerObject;
    public CharacterController cCon;
    public CapsuleCollider capsuleCollider;
    public Camera cam;
    public List<Hand> hands = new List<Hand>();
    public LayerMask interactMask;
    public LayerMask stepMask;
    public LayerMask jumpMask;
    public bool noclip;
    public bool fly;
    /// <summary>True while the game has the player busy (returned by IsInteractionLocked).</summary>
    public bool interactionLocked;

    // How far a hand reaches from the eye to grip a handhold.
    private const float GripReach = 2f;

    private void Awake()
    {
        playerObject = this;
    }

    /// <summary>
    /// The hands read their fire buttons each frame: a press grips the handhold the camera aims at
    /// (on the interact mask, within reach); letting go of the button or a forced drop releases it.
    /// </summary>
    private void Update()
    {
        foreach (var hand in hands)
        {
            var fire = InputManager.GetButton(hand.fireButton);
            if (hand.holding && (!fire.Pressed || !hand.holding.held)) { hand.holding.held = false; hand.holding = null; }
            if (fire.Down && !hand.holding && cam && Physics.Raycast(cam.transform.position, cam.transform.forward, out var hit, GripReach, interactMask.value) &&
                hit.collider.TryGetComponent(out CL_Handhold hold)) { hand.holding = hold; hold.held = true; }
        }
    }

    /// <summary>Moves the player's body to pos facing rot. There is no velocity here to keep or drop.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Vector3 pos, Quaternion rot, bool keepVelocity = false)
    {
        transform.position = pos;
        transform.rotation = rot;
    }

    /// <summary>Turns the body to the yaw and, when the camera is part of the player, pitches the camera.</summary>
    public void SetPlayerRotation(Vector3 euler)
    {
        transform.rotation = Quaternion.Euler(0f, euler.y, 0f);
        if (cam && cam.transform.IsChildOf(transform)) cam.transform.localRotation = Quaternion.Euler(euler.x, 0f, euler.z);
    }

    /// <summary>The camera here follows the body at once, so there is no smoothing to reset.</summary>
    public void ResetCameraInterpolation()
    {
    }

    public bool IsInteractionLocked()
    {
        return interactionLocked;
    }

    /// <summary>One of the player's hands and the game buttons that use it.</summary>
    public class Hand
    {
        public string fireButton;
        public string throwButton;
        /// <summary>The handhold this hand grips, if any.</summary>
        public CL_Handhold holding;
    }
}
