// Stand-in for the game's enemies and landmines: the fields and methods the mod reads, calls or patches.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public bool canBeStunned = true;
    public float stunTimeMultiplier = 1f;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead;
    public float stunNormalizedTimer;
    public int currentBehaviourStateIndex;

    public void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        if (enemyType == null || !enemyType.canBeStunned) return;
        stunNormalizedTimer = setToStunned ? setToStunTime * enemyType.stunTimeMultiplier : 0f;
    }

    /// <summary>
    /// The body is empty in this stub, while the game's method deals the hit to the enemy.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitEnemyOnLocalClient(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX) { }

    void Update()
    {
        if (stunNormalizedTimer > 0f) stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - Time.deltaTime);
    }
}

public class HoarderBugAI : EnemyAI
{
    public PlayerControllerB angryAtPlayer;
    public bool inChase;
}

public class Landmine : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f)
    {
        foreach (var p in StartOfRound.Instance.allPlayerScripts)
        {
            float distance = Vector3.Distance(p.transform.position, explosionPosition);
            if (distance < killRange) p.KillPlayer(Vector3.up * 20f, true, CauseOfDeath.Blast);
            else if (distance < damageRange) p.DamagePlayer(50, causeOfDeath: CauseOfDeath.Blast);
        }
    }
}
