// Stand-in for the game's ship furniture: interact triggers, placeable ship objects, AutoParentToShip and the build mode.
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

[Serializable] public class InteractEvent : UnityEvent<PlayerControllerB> { }
[Serializable] public class InteractEventFloat : UnityEvent<float> { }

public class InteractTrigger : NetworkBehaviour
{
    public Sprite hoverIcon;
    public Sprite disabledHoverIcon;
    public string hoverTip;
    public string disabledHoverTip;
    public string holdTip;
    public bool interactable = true;
    public bool oneHandedItemAllowed = true;
    public bool twoHandedItemAllowed;
    public bool holdInteraction;
    public float timeToHold = 0.5f;
    public float timeToHoldSpeedMultiplier = 1f;
    public bool interactCooldown = true;
    public float cooldownTime = 1f;
    public string animationString;
    public string stopAnimationString;
    public InteractEvent onInteract = new InteractEvent();
    public InteractEvent onInteractEarly = new InteractEvent();
    public InteractEvent onInteractEarlyOtherClients = new InteractEvent();
    public InteractEvent onStopInteract = new InteractEvent();
    public InteractEvent onCancelAnimation = new InteractEvent();
    public InteractEventFloat holdingInteractEvent = new InteractEventFloat();

    /// <summary>A player looks at the trigger and presses the interact key.</summary>
    public void Interact(Transform playerTransform)
    {
        // Only onInteract fires, and at once: holdInteraction, the cooldown, the animation strings
        // and the early and stop events are not used here, though the game's trigger acts on them.
        if (interactable) onInteract.Invoke(playerTransform.GetComponent<PlayerControllerB>());
    }
}

public class AutoParentToShip : MonoBehaviour
{
    public Vector3 positionOffset;
    public Vector3 rotationOffset;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        var ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        if (ship == null) return;
        transform.position = ship.TransformPoint(positionOffset);
        transform.rotation = ship.rotation * Quaternion.Euler(rotationOffset);
    }
}

public class PlaceableShipObject : MonoBehaviour
{
    public AutoParentToShip parentObject;
    public AutoParentToShip parentObjectSecondary;
    public MeshFilter mainMesh;
    public Collider placeObjectCollider;
    public bool AllowPlacementOnWalls;
    public float yOffset;
    public AudioClip placeObjectSFX;
}

public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance { get; private set; }

    public bool InBuildMode;
    public bool CanConfirmPosition;
    public PlaceableShipObject placingObject;
    public Transform ghostObject;
    public BoxCollider currentCollider;
    public int placementMaskAndBlockers;

    void Awake() => Instance = this;
}
