// Stand-in for the game's player (GameNetcodeStuff.PlayerControllerB): the fields and methods the mod reads, calls or patches.
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public int health = 100;
        public bool isPlayerDead;
        public bool criticallyInjured;
        public ulong playerClientId;
        public ulong actualClientId;
        public ulong playerSteamId;
        public string playerUsername = "Player";
        public Camera gameplayCamera;
        public Animator playerBodyAnimator;
        public QuickMenuManager quickMenuManager;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public bool twoHanded;
        public bool isGrabbingObjectAnimation;
        public bool throwingObject;
        public bool inSpecialInteractAnimation;
        public float movementSpeed = 4.6f;
        public float slopeIntensity;
        public float climbSpeed = 4f;
        public float sprintMeter = 1f;
        public float carryWeight = 1f;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public bool isInsideFactory;
        // Stand-in only: what the player's input asks for (x sideways, y forward or up a ladder), sprinting, on a ladder.
        public Vector2 moveInputVector;
        public bool isSprinting;
        public bool isClimbingLadder;

        /// <summary>
        /// A fixed true, so every death goes through here, while the game's check can refuse a
        /// local player's death.
        /// </summary>
        public bool AllowPlayerDeath() => true;

        public void MakeCriticallyInjured(bool enable) => criticallyInjured = enable;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, bool fallDamage = false)
        {
            if (isPlayerDead) return;
            health = Mathf.Max(0, health - damageNumber);
            if (health == 0) KillPlayer(default, true, causeOfDeath);
            else if (health < 20) MakeCriticallyInjured(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown)
        {
            if (isPlayerDead || !AllowPlayerDeath()) return;
            isPlayerDead = true;
            health = 0;
        }

        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            if (fillSlotWithItem != null)
            {
                ItemSlots[slot] = fillSlotWithItem;
                fillSlotWithItem.isHeld = true;
                fillSlotWithItem.playerHeldBy = this;
                carryWeight += fillSlotWithItem.itemProperties.weight - 1f;
            }
            currentItemSlot = slot;
            currentlyHeldObjectServer = ItemSlots[slot];
            twoHanded = currentlyHeldObjectServer != null && currentlyHeldObjectServer.itemProperties.twoHanded;
        }

        public void DestroyItemInSlotAndSync(int itemSlot)
        {
            var item = ItemSlots[itemSlot];
            ItemSlots[itemSlot] = null;
            if (item == currentlyHeldObjectServer) currentlyHeldObjectServer = null;
            if (item == null) return;
            carryWeight -= item.itemProperties.weight - 1f;
            Destroy(item.gameObject);
        }

        /// <summary>The mouse wheel: the next slot, unless a two-handed item is in hand.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void ScrollMouse_performed(InputAction.CallbackContext context)
        {
            // The context is ignored, so the wheel always moves to the next slot, while the game
            // reads the scroll direction from it to go up or down.
            if (twoHanded) return;
            SwitchToItemSlot((currentItemSlot + 1) % ItemSlots.Length);
        }

        /// <summary>Walks by movementSpeed (a slope slows it by slopeIntensity), climbs by climbSpeed on a ladder, and the
        /// sprint meter refills in 10 s while not sprinting.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
            if (isPlayerDead) return;
            float dt = Time.deltaTime;
            // The transform is moved directly, with no collision or gravity, unlike the game's
            // character controller.
            if (isClimbingLadder) transform.position += Vector3.up * (moveInputVector.y * climbSpeed * dt);
            else transform.position += transform.rotation * new Vector3(moveInputVector.x, 0f, moveInputVector.y) * (movementSpeed * (1f - Mathf.Clamp01(slopeIntensity)) * dt);
            if (!isSprinting) sprintMeter = Mathf.Min(1f, sprintMeter + dt / 10f);
        }
    }

    public class QuickMenuManager : MonoBehaviour
    {
        public bool isMenuOpen;
    }
}

public enum CauseOfDeath { Unknown, Gravity, Blast, Mauling }
