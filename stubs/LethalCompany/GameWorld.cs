// Stand-in only: boots the small game world the mod runs in, in the game's own order, and drives it for the host driver
// (the example and the tests). BepInEx's chainloader loads the plug-ins, GameNetworkManager starts, then a session:
// Terminal.Awake, StartOfRound.Start, then frames.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

public static class GameWorld
{
    // Inactive holder of the network prefabs: they stay outside the scene and get no messages.
    static GameObject Prefabs;
    static PlayerControllerB[] Players;
    static AllItemsList ItemsList;
    static GameObject radarIcon;
    // The objects of the running session, which a new session replaces.
    static readonly List<GameObject> Session = new List<GameObject>();

    public static void Boot(string gameRoot, IEnumerable<Assembly> plugins = null)
    {
        Chainloader.Start(gameRoot, plugins);
        Prefabs = new GameObject("NetworkPrefabs");
        Prefabs.SetActive(false);
        var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        ItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        BuildFurniture();
        BuildItems();
        for (int i = 0; i < Prefabs.transform.childCount; i++)
            if (Prefabs.transform.GetChild(i).GetComponent<NetworkObject>() != null)
                network.NetworkConfig.Prefabs.Prefabs.Add(new NetworkPrefab { Prefab = Prefabs.transform.GetChild(i).gameObject });
        radarIcon = Child(Prefabs.transform, "ItemRadarIcon");
        Players = new PlayerControllerB[4];
        for (int i = 0; i < Players.Length; i++) Players[i] = BuildPlayer(i);
        for (int i = 1; i < Players.Length; i++) network.ConnectedClientsIds.Add((ulong)i);
        var gnm = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        gnm.localPlayerController = Players[0];
        Engine.RunFrame(0.02f);
        StartSession();
    }

    /// <summary>A new session of the same save file: the ship, the terminal, the HUD and the round, then StartOfRound starts,
    /// and the players join it at full health. The previous session's objects go first, and for one frame there is no ship.</summary>
    public static void StartSession()
    {
        foreach (var go in Session) UnityEngine.Object.DestroyImmediate(go);
        if (Session.Count > 0) Engine.RunFrame(0.02f);
        Session.Clear();
        foreach (var p in Players) p.health = 100;
        var ship = new GameObject("Ship");
        Session.Add(ship);
        var shipAudio = ship.AddComponent<AudioSource>();
        shipAudio.outputAudioMixerGroup = new UnityEngine.Audio.AudioMixerGroup { name = "SFX" };
        Scene<StartOfRound>("StartOfRound", s =>
        {
            s.allPlayerScripts = Players;
            for (int i = 0; i < Players.Length; i++) s.ClientPlayerList[(ulong)i] = i;
            s.allItemsList = ItemsList;
            s.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
            s.itemRadarIconPrefab = radarIcon;
            s.elevatorTransform = ship.transform;
            s.ship3DAudio = shipAudio;
        });
        Scene<Terminal>("Terminal", t =>
        {
            // A new game in Lethal Company starts with 60 credits; this session starts with 1000.
            t.groupCredits = 1000;
            t.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
            var store = ScriptableObject.CreateInstance<TerminalNode>();
            store.displayText = "Ship upgrades:\n[unlockablesSelectionList]\n\n";
            t.terminalNodes.allKeywords = new[] { Keyword("buy", true), Keyword("info", true), Keyword("confirm", false), Keyword("store", false, store) };
        });
        Scene<HUDManager>("HUDManager", BuildHud);
        Scene<RoundManager>("RoundManager", r => Session.Add(r.mapPropsContainer = new GameObject("Environment")));
        Scene<ShipBuildModeManager>("ShipBuildModeManager", b => b.placementMaskAndBlockers = LayerMask.GetMask("Room", "Colliders", "PlaceableShipObjects"));
        Engine.RunFrame(0.02f);
    }

    /// <summary>Runs frames of the given length for the given game time.</summary>
    public static void Run(float seconds, float frame = 0.02f)
    {
        for (float t = 0f; t < seconds - 1e-4f; t += frame) Engine.RunFrame(frame);
    }

    /// <summary>Scrap spawned in the level as the game spawns it: a copy of its prefab, with a value between its min and max times the scrap value multiplier (0.4).</summary>
    public static GrabbableObject SpawnScrap(Item item, Vector3 position)
    {
        var grab = UnityEngine.Object.Instantiate(item.spawnPrefab, position, Quaternion.identity).GetComponent<GrabbableObject>();
        grab.scrapValue = (int)((item.minValue + (int)(UnityEngine.Random.value * (item.maxValue - item.minValue))) * 0.4f);
        grab.NetworkObject.Spawn();
        return grab;
    }

    // A scene object whose fields are in place before its Awake, as when Unity loads a scene.
    static T Scene<T>(string name, Action<T> setup) where T : Component
    {
        var go = new GameObject(name);
        Session.Add(go);
        go.SetActive(false);
        var c = go.AddComponent<T>();
        setup(c);
        go.SetActive(true);
        return c;
    }

    static GameObject Child(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    static TerminalKeyword Keyword(string word, bool verb, TerminalNode special = null)
    {
        var k = ScriptableObject.CreateInstance<TerminalKeyword>();
        k.name = k.word = word;
        k.isVerb = verb;
        k.specialKeywordResult = special;
        return k;
    }

    static Mesh Box(Vector3 size)
    {
        var v = new Vector3[8];
        for (int i = 0; i < 8; i++)
            v[i] = Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
        var n = Array.ConvertAll(v, p => p.normalized);
        var mesh = new Mesh { name = "Box", vertices = v, normals = n, uv = new Vector2[8] };
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        return mesh;
    }

    static Material Lit() => new Material(Shader.Find("HDRP/Lit"));

    static Sprite Icon(string name) => Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false, false) { name = name }, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);

    // A floor furniture as the game imports it: the model stands on z, and AutoParentToShip turns it upright on the ship.
    static void BuildFurniture()
    {
        var root = Child(Prefabs.transform, "SofaChairContainer");
        root.AddComponent<NetworkObject>();
        var apts = root.AddComponent<AutoParentToShip>();
        apts.rotationOffset = new Vector3(-90f, 0f, 0f);
        apts.positionOffset = new Vector3(2f, 0f, -3f);
        root.AddComponent<AudioSource>().clip = AudioClip.Create("SofaCreak", 22050, 1, 44100, false);
        var model = Child(root.transform, "SofaChair");
        model.layer = LayerMask.NameToLayer("Colliders");
        var mesh = model.AddComponent<MeshFilter>();
        mesh.sharedMesh = Box(new Vector3(1.2f, 0.9f, 1f));
        model.AddComponent<MeshRenderer>().sharedMaterial = Lit();
        model.AddComponent<BoxCollider>().size = new Vector3(1.2f, 0.9f, 1f);
        var placement = Child(root.transform, "PlacementCollider");
        placement.layer = LayerMask.NameToLayer("PlaceableShipObjects");
        var placeCollider = placement.AddComponent<BoxCollider>();
        placeCollider.isTrigger = true;
        var pso = placement.AddComponent<PlaceableShipObject>();
        pso.parentObject = apts;
        pso.mainMesh = mesh;
        pso.placeObjectCollider = placeCollider;
        var trigger = Child(root.transform, "Trigger");
        trigger.layer = LayerMask.NameToLayer("InteractableObject");
        trigger.AddComponent<BoxCollider>().isTrigger = true;
        var it = trigger.AddComponent<InteractTrigger>();
        it.hoverIcon = Icon("HandIcon");
        it.hoverTip = "Sit : [E]";
    }

    static void BuildItems()
    {
        Item("Pill bottle", typeof(PhysicsProp), i => { i.isScrap = true; i.minValue = 20; i.maxValue = 50; });
        Item("Shovel", typeof(Shovel), i => { i.weight = 1.18f; i.twoHanded = false; });
        Item("Shotgun", typeof(ShotgunItem), i => { i.isScrap = true; i.weight = 1.16f; });
        Item("Large axle", typeof(PhysicsProp), i => { i.isScrap = true; i.twoHanded = true; i.weight = 1.16f; });
        Item("Kitchen knife", typeof(KnifeItem), i => { i.isScrap = true; i.weight = 1f; });
        var explosion = Child(Prefabs.transform, "StunGrenadeExplosion");
        explosion.AddHDLight(HDLightTypeAndShape.Point).EnableShadows(true);
        var grenade = (StunGrenadeItem)Item("Stun grenade", typeof(StunGrenadeItem), i => i.weight = 1.05f);
        grenade.stunGrenadeExplosion = explosion;
        grenade.explodeSFX = AudioClip.Create("StunGrenadeExplode", 88200, 1, 44100, false);
        var zapGun = (PatcherTool)Item("Zap gun", typeof(PatcherTool), i => { i.requiresBattery = true; i.batteryUsage = 22f; });
        zapGun.beginShockClips = new[] { AudioClip.Create("ShockStart", 44100, 1, 44100, false) };
        Item("Flashlight", typeof(PhysicsProp), i => { i.requiresBattery = true; i.batteryUsage = 140f; });
    }

    static GrabbableObject Item(string itemName, Type kind, Action<Item> setup)
    {
        var go = Child(Prefabs.transform, itemName.Replace(" ", ""));
        go.layer = LayerMask.NameToLayer("Props");
        go.AddComponent<NetworkObject>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        go.AddComponent<MeshFilter>().sharedMesh = Box(new Vector3(0.3f, 0.3f, 0.3f));
        go.AddComponent<MeshRenderer>().sharedMaterial = Lit();
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = itemName.Replace(" ", "");
        item.itemName = itemName;
        item.spawnPrefab = go;
        setup(item);
        var grab = (GrabbableObject)go.AddComponent(kind);
        grab.itemProperties = item;
        var scan = Child(go.transform, "ScanNode");
        scan.layer = LayerMask.NameToLayer("ScanNode");
        scan.AddComponent<BoxCollider>().isTrigger = true;
        scan.AddComponent<ScanNodeProperties>();
        ItemsList.itemsList.Add(item);
        return grab;
    }

    static PlayerControllerB BuildPlayer(int index)
    {
        var go = new GameObject("Player" + index);
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("Player");
        go.AddComponent<NetworkObject>().OwnerClientId = (ulong)index;
        var p = go.AddComponent<PlayerControllerB>();
        p.playerClientId = p.actualClientId = (ulong)index;
        p.playerSteamId = 76561198000000000UL + (ulong)index;
        p.playerUsername = "Player #" + index;
        p.gameplayCamera = Child(go.transform, "PlayerCamera").AddComponent<Camera>();
        p.gameplayCamera.transform.localPosition = new Vector3(0f, 2.2f, 0f);
        p.playerBodyAnimator = go.AddComponent<Animator>();
        p.quickMenuManager = go.AddComponent<QuickMenuManager>();
        go.SetActive(true);
        go.GetComponent<NetworkObject>().Spawn();
        return p;
    }

    static void BuildHud(HUDManager hud)
    {
        Session.Add(hud.HUDContainer = new GameObject("HUDContainer", typeof(RectTransform)));
        hud.itemSlotIconFrames = new Image[4];
        hud.itemSlotIcons = new Image[4];
        for (int i = 0; i < 4; i++)
        {
            var frame = new GameObject("Slot" + i, typeof(RectTransform));
            frame.transform.SetParent(hud.HUDContainer.transform, false);
            hud.itemSlotIconFrames[i] = frame.AddComponent<Image>();
            hud.itemSlotIconFrames[i].rectTransform.anchoredPosition = new Vector2(-90f + 60f * i, 40f);
            var icon = new GameObject("Icon", typeof(RectTransform));
            icon.transform.SetParent(frame.transform, false);
            hud.itemSlotIcons[i] = icon.AddComponent<Image>();
            hud.itemSlotIcons[i].enabled = false;
        }
    }
}
