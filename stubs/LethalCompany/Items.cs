// Stand-in for the game's items: Item, GrabbableObject and the item kinds the mod looks for, and scan nodes.
using System.Collections;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap;
    public bool twoHanded;
    public int minValue;
    public int maxValue;
    public float weight = 1f;
    public bool requiresBattery;
    public float batteryUsage;
    public GameObject spawnPrefab;
    public Sprite itemIcon;
    public Vector3 restingRotation;
    public float verticalOffset;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public Transform radarIcon;
    public bool isHeld;
    public PlayerControllerB playerHeldBy;

    /// <summary>The player uses the held item (left click).</summary>
    public virtual void ItemActivate(bool used) { }

    /// <summary>The player's other item key (right: the reload key).</summary>
    public virtual void ItemInteractLeftRight(bool right) { }
}

public class PhysicsProp : GrabbableObject { }

public class KnifeItem : GrabbableObject { }

public class Shovel : GrabbableObject
{
    public bool reelingUp;
    public int shovelHitForce = 1;

    public override void ItemActivate(bool used)
    {
        if (!reelingUp) StartCoroutine(reelUpShovel());
    }

    IEnumerator reelUpShovel()
    {
        reelingUp = true;
        yield return new WaitForSeconds(0.35f);
        yield return new WaitForSeconds(0.13f);
        HitShovel();
        reelingUp = false;
    }

    // Every enemy within reach of the holder is hit.
    void HitShovel()
    {
        var holder = playerHeldBy.transform;
        foreach (var enemy in RoundManager.Instance.SpawnedEnemies)
            if (!enemy.isEnemyDead && Vector3.Distance(enemy.transform.position, holder.position) < 1.5f)
                enemy.HitEnemyOnLocalClient(shovelHitForce, holder.rotation * new Vector3(0f, 0f, 1f), playerHeldBy, true);
    }
}

public class ShotgunItem : GrabbableObject
{
    public int shellsLoaded = 2;
    public bool isReloading;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootGunAndSync(bool heldByPlayer)
    {
        // Only the shell count changes in this stub, while the game's shot also deals damage and
        // plays its effects.
        if (shellsLoaded > 0) shellsLoaded--;
    }

    public override void ItemInteractLeftRight(bool right)
    {
        // This stub reloads with no ammo check, unlike the game, which reloads only when the
        // holder carries a shotgun shell.
        if (right && !isReloading && shellsLoaded < 2) StartCoroutine(reloadGunAnimation());
    }

    IEnumerator reloadGunAnimation()
    {
        isReloading = true;
        yield return new WaitForSeconds(0.3f);
        yield return new WaitForSeconds(0.95f);
        shellsLoaded++;
        isReloading = false;
    }
}

public class StunGrenadeItem : GrabbableObject
{
    public GameObject stunGrenadeExplosion;
    public AudioClip explodeSFX;
}

public class PatcherTool : GrabbableObject
{
    public AudioClip[] beginShockClips;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int nodeType;
    public int scrapValue;
}
