/*
 * Plays a first-person drinking animation for a perk bottle. Begin builds a mesh object under the
 * player's gameplay camera and attaches a BottleDrink to it. Each frame, Update advances a
 * normalized time t by deltaTime/duration, and Pose swings the bottle from a rest spot up to the
 * mouth and back. For the local player, the perk is applied once t reaches 0.72, and
 * PerkNet.Drinking is cleared in Finish. If the player, camera or mesh is missing, the animation
 * is skipped and the local perk is applied at once.
 */
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Extras;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;

namespace CyleTia
{
	public class BottleDrink : MonoBehaviour
	{
		/// <summary>
		/// Camera-local positions: Rest is where the bottle sits at the start and end, and Mouth is
		/// where the neck is brought to.
		/// </summary>
		static readonly Vector3 Rest = new Vector3(0.24f, -0.45f, 0.40f);
		static readonly Vector3 Mouth = new Vector3(0f, -0.07f, 0.17f);

		PlayerControllerB player;
		bool isLocal;
		float t, duration, size;
		bool applied;
		PerkDef perk;

		internal static void Begin(PlayerControllerB p, bool local, PerkDef perk)
		{
			if (p == null || p.gameplayCamera == null || perk.BottleMesh == null)
			{
				if (local)
				{
					PerkNet.LocalApplyPerk(perk);
					PerkNet.Drinking = false;
				}

				return;
			}

			var go = new GameObject("JuggernogBottleDrink");
			go.transform.SetParent(p.gameplayCamera.transform, false);
			go.AddComponent<MeshFilter>().sharedMesh = perk.BottleMesh;
			var mr = go.AddComponent<MeshRenderer>();
			mr.sharedMaterial = perk.BottleMaterial;
			// no proyecta sombra hacia el jugador ni bloquea el disparo con colisionador
			mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			go.layer = 0;
			var d = go.AddComponent<BottleDrink>();
			d.player = p;
			d.isLocal = local;
			d.perk = perk;
			d.duration = Mathf.Max(0.5f, Plugin.DuracionTrago.Value);
			d.size = Plugin.TamanoBotella.Value;
			var ls = p.gameplayCamera.transform.lossyScale;
			// Dividing by the camera's lossy scale cancels the scale inherited from the parent, so
			// the world size equals size; e.g. size 0.5 under a camera scaled 2 gives a local
			// scale of 0.25.
			go.transform.localScale = new Vector3(d.size / ls.x, d.size / ls.y, d.size / ls.z);
			d.Pose(0f);
		}

		static float Smooth(float u)
		{
			u = Mathf.Clamp01(u);
			return u * u * (3f - 2f * u);
		}

		void Pose(float k)
		{
			// gira desde abajo, luego el cuerpo baja tapando el cuello
			float ang, lift;
			// k in [0, 0.22) tilts 10 to 60 degrees while rising, [0.22, 0.78) tips on to 128
			// degrees at the mouth, and the rest returns to 25 degrees while lowering back to
			// Rest.
			if (k < 0.22f)
			{
				float s = Smooth(k / 0.22f);
				ang = Mathf.Lerp(10f, 60f, s);
				lift = s;
			}
			else if (k < 0.78f)
			{
				float s = Smooth((k - 0.22f) / 0.56f);
				ang = Mathf.Lerp(60f, 128f, s);
				lift = 1f;
			}
			else
			{
				float s = Smooth((k - 0.78f) / 0.22f);
				ang = Mathf.Lerp(128f, 25f, s);
				lift = 1f - s;
			}

			var rot = Quaternion.Euler(-ang, -8f, 6f);
			// el tramo que sobresale (cuello) rota alrededor de la mano
			var tipUp = rot * Vector3.up;
			var overhang = size * 0.97f;
			// Offsetting back along the tilted up axis by 0.97 × size puts the neck end, not the
			// pivot, at Mouth.
			var mouth = Mouth - tipUp * overhang;

			transform.localRotation = rot;
			transform.localPosition = Vector3.Lerp(Rest, mouth, lift);
		}

		void Update()
		{
			if (player == null || player.isPlayerDead)
			{
				Finish();
				return;
			}

			t += Time.deltaTime / duration;
			// The applied flag makes this happen once per drink; remote copies only animate.
			if (isLocal && !applied && t >= 0.72f)
			{
				applied = true;
				PerkNet.LocalApplyPerk(perk);
			}

			if (t >= 1f)
			{
				Finish();
				return;
			}

			Pose(t);
		}

		void Finish()
		{
			if (isLocal)
				PerkNet.Drinking = false;
			Destroy(gameObject);
		}
	}
}
