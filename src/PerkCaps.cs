using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace CyleTia
{
    /// <summary>
    /// Bottle caps: one collectible scrap item per perk, built from an existing scrap prefab with
    /// the cap model, to be redeemed at the perk's machine.
    /// </summary>
    internal static class PerkCaps
    {
        /// <summary>Divisor applied to the configured cap value to get the item's scrap value.</summary>
        private const float ScrapMultiplier = 0.4f;

        internal static void Build(List<GameObject> prefabs)
        {
            // Preferred templates by item name: the cap replaces their model
            GameObject template = null;
            // Order of Templates is preference order; the first name found wins.
            foreach (string name in Templates)
            {
                template = prefabs.FirstOrDefault(p =>
                {
                    GrabbableObject g = p.GetComponent<GrabbableObject>();
                    // The exact type must match, so subclasses of PhysicsProp are excluded.
                    return g != null && g.GetType() == typeof(PhysicsProp) && g.itemProperties != null && g.itemProperties.itemName == name;
                });
                if (template != null) break;
            }
            if (template == null)
            {
                // Otherwise any one-handed scrap works as host: its model is replaced by the cap's
                template = prefabs.FirstOrDefault(p =>
                {
                    GrabbableObject g = p.GetComponent<GrabbableObject>();
                    return g != null && g.GetType() == typeof(PhysicsProp) && g.itemProperties != null && g.itemProperties.isScrap && !g.itemProperties.twoHanded;
                });
            }
            if (template == null)
            {
                Plugin.Log.LogError("[Chapas] No se encontro un objeto base para las chapas");
                return;
            }
            Plugin.Log.LogInfo($"[Chapas] Objeto base: {template.name} ({template.GetComponent<GrabbableObject>().itemProperties.itemName})");

            Mesh capMesh = ModelLoader.LoadMesh("PerkCap.tsm");
            // Without the mesh no cap is built.
            if (capMesh == null) return;

            foreach (PerkDef perk in Perks.All)
            {
                // A failure in one cap does not stop the rest.
                try { BuildOne(perk, template, capMesh); }
                catch (Exception ex) { Plugin.Log.LogError($"[Chapas] Error creando la chapa de {perk.Name}: {ex}"); }
            }
        }

        private static readonly string[] Templates = { "Pill bottle", "Toy cube", "Rubber Ducky", "Perfume bottle", "Ring" };

        private static void BuildOne(PerkDef perk, GameObject template, Mesh capMesh)
        {
            string baseName = perk.Id;

            GameObject net = LethalLib.Modules.NetworkPrefabs.CloneNetworkPrefab(template, "LorvavioPerkCap" + baseName);

            // Item properties: each cap gets its own copy of the template's, with its own values
            GrabbableObject grab = net.GetComponent<GrabbableObject>();
            // A copy, so the template's shared Item asset is not modified.
            Item item = UnityEngine.Object.Instantiate(grab.itemProperties);
            item.name = "LorvavioPerkCap" + baseName;
            item.itemName = L.T("Chapa " + perk.Name, perk.Name + " Bottle Cap");
            // Example: a cap value of 20 gives 20 / 0.4 = 50, and the result is never below 1.
            int value = Mathf.Max(1, Mathf.RoundToInt(Perks.CapValue.Value / ScrapMultiplier));
            item.minValue = value;
            item.maxValue = value + 1;
            item.weight = 1f;
            item.isScrap = true;
            item.twoHanded = false;
            item.requiresBattery = false;
            item.spawnPrefab = net;
            if (perk.Icon != null) item.itemIcon = perk.Icon;
            grab.itemProperties = item;

            // Model: hide the template rendering and add the cap, with the configured size
            int scanLayer = LayerMask.NameToLayer("ScanNode");
            foreach (MeshFilter mf in net.GetComponentsInChildren<MeshFilter>(true))
            {
                // The scan node's mesh is kept.
                if (mf.GetComponent<ScanNodeProperties>() != null || mf.gameObject.layer == scanLayer) continue;
                mf.sharedMesh = null;
            }
            foreach (SkinnedMeshRenderer smr in net.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                smr.enabled = false;

            // Size in the world regardless of the template scale or its resting rotation
            float size = Perks.CapSize.Value;
            // Scale of the cloned root, used to cancel its effect on the cap size.
            Vector3 parentScale = net.transform.lossyScale;
            GameObject model = new GameObject("CapModel");
            model.transform.SetParent(net.transform, false);
            // Example: size 0.1 under a parent scale of 0.5 gives a local scale of 0.2, which is
            // 0.1 in the world.
            model.transform.localScale = new Vector3(size / parentScale.x, size / parentScale.y, size / parentScale.z);
            // Cancels the x/z of the resting rotation so the cap lies the same whichever template
            // is used.
            model.transform.localRotation = Quaternion.Inverse(Quaternion.Euler(
                item.restingRotation.x, 0f, item.restingRotation.z));
            model.AddComponent<MeshFilter>().sharedMesh = capMesh;
            MeshRenderer renderer = model.AddComponent<MeshRenderer>();
            MeshRenderer orig = template.GetComponentInChildren<MeshRenderer>(true);
            Shader sh = orig != null && orig.sharedMaterial != null ? orig.sharedMaterial.shader : null;
            renderer.sharedMaterial = ModelLoader.CreateMaterial("PerkCap" + baseName, sh, Color.black);
            model.layer = net.layer;

            // Collider sized to the cap (the template one is the size of the original model)
            BoxCollider bc = net.GetComponent<BoxCollider>();
            if (bc != null)
            {
                // The cap mesh bounds expressed in the root's local space, where the collider
                // lives.
                Bounds b = PerkRegistration.TransformBounds(capMesh.bounds, net.transform.worldToLocalMatrix * model.transform.localToWorldMatrix);
                bc.center = b.center;
                // Each side is at least 0.08 world units, converted to local scale; the 0.0001
                // floor avoids dividing by zero.
                bc.size = Vector3.Max(b.size, Vector3.one * (0.08f / Mathf.Max(parentScale.x, 0.0001f)));
            }

            // Height above the ground grows with the cap size, with a minimum of 0.02.
            item.verticalOffset = Mathf.Max(0.02f, size * 0.15f);

            // Scan node: what the player sees in the scanner
            ScanNodeProperties scan = net.GetComponentInChildren<ScanNodeProperties>(true);
            if (scan != null)
            {
                scan.headerText = item.itemName;
                scan.subText = L.T("Canjeala en su maquina", "Redeem it at its machine");
            }

            PerkCap cap = net.AddComponent<PerkCap>();
            cap.perkIndex = perk.Index;

            perk.CapItem = item;

            LethalLib.Modules.Items.RegisterScrap(item, Perks.CapRarity.Value, LethalLib.Modules.Levels.LevelTypes.All);

            Plugin.Log.LogInfo($"[Chapas] {item.itemName} registrada: rareza {Perks.CapRarity.Value}, valor ~{Perks.CapValue.Value}");
        }

        /// <summary>Returns the held item if it is the bottle cap of that perk, null otherwise.</summary>
        internal static GrabbableObject HeldCap(PlayerControllerB me, PerkDef perk)
        {
            GrabbableObject held = me != null ? me.currentlyHeldObjectServer : null;
            if (held == null) return null;
            PerkCap cap = held.GetComponent<PerkCap>();
            // The match is by perk index, so a cap of another perk returns null.
            return cap != null && cap.perkIndex == perk.Index ? held : null;
        }
    }
}
