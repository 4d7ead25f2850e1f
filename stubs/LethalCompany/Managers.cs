// Stand-in for the game's managers: GameNetworkManager, StartOfRound, HUDManager and RoundManager, with the members the mod reads, calls or patches.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";

    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGameValues() { }
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

[Serializable]
public class UnlockableItem
{
    public string unlockableName;
    public GameObject prefabObject;
    public int unlockableType;
    public bool IsPlaceable;
    public bool spawnPrefab;
    public bool alwaysInStock;
    public bool canBeStored;
    public int maxNumber;
    public float luckValue;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB[] allPlayerScripts;
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public AllItemsList allItemsList;
    public UnlockablesList unlockablesList;
    public GameObject itemRadarIconPrefab;
    public Transform elevatorTransform;
    public AudioSource ship3DAudio;

    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveDeadPlayers()
    {
        foreach (var p in allPlayerScripts)
        {
            p.isPlayerDead = false;
            p.health = 100;
            p.criticallyInjured = false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip() { }

    /// <summary>An unlockable bought or loaded with the save: its prefab spawned on the ship.</summary>
    internal void SpawnUnlockable(int unlockableIndex)
    {
        var go = Instantiate(unlockablesList.unlockables[unlockableIndex].prefabObject, elevatorTransform.position, elevatorTransform.rotation);
        go.GetComponent<NetworkObject>().Spawn();
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }

    public GameObject HUDContainer;
    public Image[] itemSlotIconFrames;
    public Image[] itemSlotIcons;
    // Stand-in only: the last tip on screen, for the host driver to read.
    public string tipHeader, tipBody;
    float holdFillAmount;

    void Awake() => Instance = this;

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        // Only the text is kept here. isWarning, useSave and prefsKey are ignored and nothing is
        // shown, unlike the game's on-screen HUD tip.
        tipHeader = headerText;
        tipBody = bodyText;
    }

    public void UpdateHealthUI(int health, bool hurtPlayer = true) { }

    // Nothing is drawn here; other mods patch it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HoldInteractionFill(float timeToHold, float speedMultiplier = 1f)
    {
        holdFillAmount += Time.deltaTime * speedMultiplier;
        if (holdFillAmount < timeToHold) return false;
        holdFillAmount = 0f;
        return true;
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public GameObject mapPropsContainer;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();

    void Awake() => Instance = this;
}
