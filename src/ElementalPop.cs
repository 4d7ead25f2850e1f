/*
 * Implements a perk with three local effects: a melee hit may stun or zap an enemy, a shotgun shot
 * may keep its shell, and battery items get their batteryUsage scaled while it is active. Effects
 * travel as named custom messages. A client sends to the host through SendToHost; the host's
 * Broadcast applies the effect itself and relays it to every other client, which applies it on
 * receipt. Both Harmony patch classes feed this path and share one cooldown stamped in
 * nextEffectTime. Register must run once messaging exists, and Tick must be polled so battery
 * changes follow the perk's state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Extras;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace CyleTia
{
	/// <summary>
	/// Stun grenade (stun) y shock (zap) al golpear con pala (incluye armas melee de otros mods),
	/// y posibilidad de disparar sin gastar el cartucho de la escopeta.
	/// </summary>
	internal static class ElementalPop
	{
		/// <summary>
		/// Both messages carry the same payload, a long id followed by two ints, so one writer
		/// layout serves both.
		/// </summary>
		const string MsgEffect = "CyleTia.EPopFx";
		const string MsgAmmo = "CyleTia.EPopAmmo";
		const int Zap = 0, Stun = 1;

		/// <summary>
		/// Time.time before which no new hit effect or free shell can trigger; the two patches
		/// share it.
		/// </summary>
		static float nextEffectTime;

		internal static GameObject StunParticles;
		internal static AudioClip StunSfx, ZapSfx;

		/// <summary>
		/// Whether the battery multiplier is currently applied; Tick compares it with Active and
		/// acts only when they differ.
		/// </summary>
		static bool batteryApplied;

		static NetworkManager NM => NetworkManager.Singleton;
		static PlayerControllerB Local => GameNetworkManager.Instance?.localPlayerController;
		internal static bool Active => Perks.EPop != null && Perks.EPop.LocalHasPerk && Local != null && !Local.isPlayerDead;
		internal static bool CooldownReady => Time.time >= nextEffectTime;

		static void StartCooldown()
		{
			nextEffectTime = Time.time + Perks.EPopCooldown.Value;
		}

		// ---------------- recursos y red ----------------

		internal static void FindResources(List<GameObject> prefabs)
		{
			foreach (GameObject prefab in prefabs)
			{
				var stun = prefab.GetComponent<StunGrenadeItem>();
				// Only the first prefab that has each component supplies the resources; later
				// prefabs are ignored once a value is set.
				if (stun != null && StunParticles == null)
				{
					StunParticles = stun.stunGrenadeExplosion;
					StunSfx = stun.explodeSFX;
				}

				var patcher = prefab.GetComponent<PatcherTool>();
				if (patcher != null && ZapSfx == null && patcher.beginShockClips != null && patcher.beginShockClips.Length > 0)
					ZapSfx = patcher.beginShockClips[0];
			}

			Plugin.Log.LogInfo($"[Elemental Pop] Recursos: particulas stun={StunParticles != null} sonido stun={StunSfx != null} sonido zap={ZapSfx != null}");
		}

		internal static void Register()
		{
			var cm = NM?.CustomMessagingManager;
			if (cm == null)
				return;
			cm.RegisterNamedMessageHandler(MsgEffect, OnEffectMsg);
			cm.RegisterNamedMessageHandler(MsgAmmo, OnAmmoMsg);
			// Resetting the cooldown means a new session starts ready.
			nextEffectTime = 0f;
		}

		/// <summary>
		/// Aplica o revierte el aumento de duración de baterías. Sólo local.
		/// </summary>
		internal static void Tick(PlayerControllerB me)
		{
			bool active = Active;
			if (active == batteryApplied)
				return;

			var round = StartOfRound.Instance;
			// If the round or item list is not there yet, batteryApplied stays unchanged, so the
			// next Tick tries again.
			if (round == null || round.allItemsList == null)
				return;

			if (active)
			{
				// E.g. a setting of 50 gives appliedMult 1.5. Each battery item's batteryUsage is
				// multiplied by it and recorded in boosted, so exactly those items can be divided
				// back later.
				appliedMult = 1f + Perks.EPopBatteryPercent.Value / 100f;
				foreach (Item item in round.allItemsList.itemsList)
				{
					if (item != null && item.requiresBattery)
					{
						item.batteryUsage *= appliedMult;
						boosted.Add(item);
					}
				}
			}
			else
				ResetBatteries();

			batteryApplied = active;
			Plugin.Log.LogInfo($"[Elemental Pop] {(active ? "Activo" : "Inactivo")}: duracion de baterias x{(active ? appliedMult : 1f):0.00} ({boosted.Count} objetos con bateria)");
		}

		internal static void ResetBatteries()
		{
			// Undoes the multiplier only on the recorded items, then clears all battery state so a
			// later activation starts from the base values.
			foreach (Item item in boosted)
			{
				if (item != null && appliedMult > 0)
					item.batteryUsage /= appliedMult;
			}

			boosted.Clear();
			appliedMult = 1f;
			batteryApplied = false;
		}

		internal static bool IsMeleeWeapon(GrabbableObject g)
		{
			// Shotguns and knives are excluded outright and shovels accepted. Any other item
			// counts as melee unless its type name or item name contains a word from GunWords,
			// compared in lower case.
			if (g == null || g is ShotgunItem || g is KnifeItem)
				return false;
			if (g is Shovel)
				return true;

			string type = g.GetType().Name.ToLowerInvariant();
			string name = g.itemProperties != null ? g.itemProperties.itemName.ToLowerInvariant() : "";
			foreach (string w in GunWords)
			{
				if (type.Contains(w) || name.Contains(w))
					return false;
			}

			// loggedTypes makes each newly recognised type name get logged only once.
			if (loggedTypes.Add(type))
				Plugin.Log.LogInfo("[Elemental Pop] Arma cuerpo a cuerpo de otro mod reconocida: " + g.GetType().FullName + " (" + name + ")");
			return true;
		}

		static void OnEffectMsg(ulong sender, FastBufferReader r)
		{
			r.ReadValueSafe(out long id);
			r.ReadValueSafe(out int type);
			r.ReadValueSafe(out int playerIndex);

			// On the host, a client's message is relayed to everyone, and Broadcast also applies
			// it locally; on a client, a message from the host is applied directly.
			if (NM.IsServer && sender != NM.LocalClientId)
				Broadcast(MsgEffect, id, type, playerIndex);
			else
				ApplyEffect((ulong)id, type, playerIndex);
		}

		static void ApplyEffect(ulong id, int type, int playerIndex)
		{
			// The id is a NetworkObjectId; unknown or despawned objects and dead enemies are
			// ignored without error.
			if (NM.SpawnManager == null || !NM.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject no) || no == null)
				return;
			var enemy = no.GetComponent<EnemyAI>();
			if (enemy == null || enemy.isEnemyDead)
				return;

			var round = StartOfRound.Instance;
			// playerIndex is the hitter's playerClientId used as an index into allPlayerScripts;
			// an index out of range passes a null player to the stun.
			PlayerControllerB player = round != null && playerIndex >= 0 && playerIndex < round.allPlayerScripts.Length
				? round.allPlayerScripts[playerIndex] : null;
			var pos = enemy.transform.position + Vector3.up * 1f;

			if (type == Zap)
			{
				StunHelper.Stun(enemy, Perks.EPopZapSeconds.Value, player, "Elemental Pop");
				if (ZapSfx != null)
					AudioSource.PlayClipAtPoint(ZapSfx, pos, 0.9f);
				FlashLight(pos, new Color(0.45f, 0.75f, 1f), 0.35f);
			}
			else
			{
				StunHelper.Stun(enemy, Perks.EPopStunSeconds.Value, player, "Elemental Pop");
				if (StunParticles != null)
				{
					var fx = UnityEngine.Object.Instantiate(StunParticles, pos, Quaternion.identity);
					// The copied grenade explosion has its shadows and lights switched off, so
					// only its particles show; the copy is destroyed after 4 seconds.
					foreach (var hdl in fx.GetComponentsInChildren<HDAdditionalLightData>(true))
					{
						try { hdl.EnableShadows(false); } catch { }
					}
					foreach (var l in fx.GetComponentsInChildren<Light>(true))
					{
						l.shadows = LightShadows.None;
						l.enabled = false;
					}
					UnityEngine.Object.Destroy(fx, 4f);
				}
				if (StunSfx != null)
					AudioSource.PlayClipAtPoint(StunSfx, pos, 0.6f);
				FlashLight(pos, new Color(1f, 0.95f, 0.85f), 0.25f);
			}
		}

		static void FlashLight(Vector3 pos, Color c, float seconds)
		{
			// A brief point light with intensity 800 and range 5, destroyed after the given
			// seconds; any exception while setting up the HD light is swallowed so the rest of the
			// effect still plays.
			try
			{
				var go = new GameObject("EPopFlash");
				go.transform.position = pos;
				var hd = go.AddHDLight(HDLightTypeAndShape.Point);
				hd.SetColor(c);
				hd.SetIntensity(800f);
				hd.SetRange(5f);
				// que no proyecte sombras en el mapa
				try { hd.EnableShadows(false); } catch { }
				var comp = go.GetComponent<Light>();
				if (comp != null)
					comp.shadows = LightShadows.None;
				UnityEngine.Object.Destroy(go, seconds);
			}
			catch
			{
				// HDRP puede no estar cargado
			}
		}

		static IEnumerator SyncAmmoLater(ShotgunItem gun, int shells)
		{
			// After half a second the local count is raised back to the restored value, never
			// lowered, unless a shot was fired since; the gun's count is then sent to the host for
			// everyone.
			int shot = shots;
			yield return new WaitForSeconds(0.5f);
			if (gun == null)
				yield break;
			if (shots == shot)
				gun.shellsLoaded = Mathf.Max(gun.shellsLoaded, shells);
			// The count is sent even when a later shot skipped the raise, so the other players
			// match the shooter's current value.
			SendToHost(MsgAmmo, (long)gun.NetworkObjectId, gun.shellsLoaded, 0);
		}

		static void OnAmmoMsg(ulong sender, FastBufferReader r)
		{
			r.ReadValueSafe(out long id);
			r.ReadValueSafe(out int shells);
			r.ReadValueSafe(out int unused);

			// Same relay rule as effects: the host rebroadcasts a client's count, and clients set
			// shellsLoaded on the matching shotgun.
			if (NM.IsServer && sender != NM.LocalClientId)
				Broadcast(MsgAmmo, id, shells, 0);
			else if (NM.SpawnManager != null && NM.SpawnManager.SpawnedObjects.TryGetValue((ulong)id, out NetworkObject no) && no != null)
			{
				var gun = no.GetComponent<ShotgunItem>();
				if (gun != null)
					gun.shellsLoaded = shells;
			}
		}

		static void SendToHost(string msg, long a, int b, int c)
		{
			// The host has no server to send to, so it broadcasts directly.
			if (NM.IsServer)
			{
				Broadcast(msg, a, b, c);
				return;
			}
			// 16 bytes fit one long and two ints (8 + 4 + 4).
			using (var w = new FastBufferWriter(16, Unity.Collections.Allocator.Temp))
			{
				w.WriteValueSafe(a);
				w.WriteValueSafe(b);
				w.WriteValueSafe(c);
				NM.CustomMessagingManager.SendNamedMessage(msg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
			}
		}

		static void Broadcast(string msg, long a, int b, int c)
		{
			// The host applies the message itself first, then sends it to every connected client
			// except itself.
			if (msg == MsgEffect)
				ApplyEffect((ulong)a, b, c);
			else if (NM.SpawnManager != null && NM.SpawnManager.SpawnedObjects.TryGetValue((ulong)a, out NetworkObject no) && no != null)
			{
				var gun = no.GetComponent<ShotgunItem>();
				if (gun != null)
					gun.shellsLoaded = b;
			}

			foreach (ulong id in NM.ConnectedClientsIds)
			{
				if (id == NM.LocalClientId)
					continue;
				using (var w = new FastBufferWriter(16, Unity.Collections.Allocator.Temp))
				{
					w.WriteValueSafe(a);
					w.WriteValueSafe(b);
					w.WriteValueSafe(c);
					NM.CustomMessagingManager.SendNamedMessage(msg, id, w, NetworkDelivery.Reliable);
				}
			}
		}

		// duración de baterías: guardamos la lista exacta de objetos afectados para poder revertir
		static readonly List<Item> boosted = new List<Item>();
		/// <summary>
		/// Kept so the revert divides by the same factor; it is 1 when nothing is applied.
		/// </summary>
		static float appliedMult = 1f;

		static readonly string[] GunWords = { "gun", "rifle", "pistol", "revolver", "shotgun", "launcher", "blaster", "zap", "patcher", "knife" };
		static readonly HashSet<string> loggedTypes = new HashSet<string>();
		// Shots through ShootGunAndSync, so a pending shell sync can tell a later shot.
		static int shots;

		// ---------------- parches: golpe melee y escopeta sin gastar ----------------

		[HarmonyPatch(typeof(EnemyAI), "HitEnemyOnLocalClient")]
		static class HitPatch
		{
			[HarmonyPostfix]
			static void Postfix(EnemyAI __instance, PlayerControllerB playerWhoHit)
			{
				try
				{
					var me = Local;
					// Only the local player's own hits count, and only with the perk active and
					// the cooldown elapsed.
					if (playerWhoHit == null || playerWhoHit != me || !Active || !CooldownReady)
						return;
					if (__instance == null || __instance.isEnemyDead || !IsMeleeWeapon(me.currentlyHeldObjectServer))
						return;
					MeleeWeapons.Learn(me.currentlyHeldObjectServer);
					// E.g. a hit chance of 25 and a zap chance of 40: a hit triggers 25% of the
					// time, and of those, 40% are zaps and 60% stuns.
					if (UnityEngine.Random.value >= Perks.EPopHitChance.Value / 100f)
						return;

					int type = UnityEngine.Random.value < Perks.EPopZapChance.Value / 100f ? Zap : Stun;
					// The cooldown starts on the hitter before the host applies the effect, so it
					// is spent even if the target is gone by then.
					StartCooldown();
					Plugin.Log.LogInfo($"[Elemental Pop] Golpe especial: {(type == Zap ? "zap" : "stun")} a {__instance.enemyType?.enemyName}");
					SendToHost(MsgEffect, (long)__instance.NetworkObjectId, type, (int)me.playerClientId);
				}
				catch (Exception e)
				{
					Plugin.Log.LogWarning("[Elemental Pop] " + e.Message);
				}
			}
		}

		[HarmonyPatch(typeof(ShotgunItem), "ShootGunAndSync")]
		static class ShotgunPatch
		{
			[HarmonyPrefix]
			static void Prefix(ShotgunItem __instance, out int __state)
			{
				// __state stays -1 unless the local player fires with the perk active, when it
				// records the shells before the shot; shots counts every call so a pending
				// SyncAmmoLater can notice newer shots.
				__state = -1;
				shots++;
				if (__instance.playerHeldBy == Local && Active)
					__state = __instance.shellsLoaded;
			}

			[HarmonyPostfix]
			static void Postfix(ShotgunItem __instance, int __state)
			{
				// Acts only when this shot actually spent a shell, that is, the count dropped.
				if (__state < 0 || __instance.shellsLoaded >= __state || !CooldownReady)
					return;
				if (UnityEngine.Random.value >= Perks.EPopAmmoChance.Value / 100f)
					return;

				StartCooldown();
				// The shell is restored locally at once; SyncAmmoLater, run on the SpeedColaRunner
				// found on StartOfRound, re-asserts and shares the count half a second later. With
				// no runner, only the local count is restored.
				__instance.shellsLoaded = __state;
				Plugin.Log.LogInfo($"[Elemental Pop] Disparo sin gastar bala (balas: {__state})");
				var runner = StartOfRound.Instance?.GetComponent<SpeedColaRunner>();
				if (runner != null)
					runner.StartCoroutine(SyncAmmoLater(__instance, __state));
			}
		}
	}
}
