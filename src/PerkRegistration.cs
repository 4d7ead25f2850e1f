/*
 * Runs once, after the game's network manager starts, to turn each perk into a buyable ship
 * furniture piece. It scans the registered network prefabs for a furniture template and a hover
 * icon, then loads every perk's icon. For each perk, Build clones the template as a network prefab
 * and strips the template's own logic. It then swaps in the baked perk model, colliders, an
 * interaction trigger, an optional animated screen and a PerkMachine, and registers the result as
 * a ship unlockable. Build stores the pieces in perk.Geo so that ApplyHeight can resize the
 * machine again later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
namespace CyleTia
{
    [HarmonyPatch(typeof(GameNetworkManager), "Start")]
    internal static class PerkRegistration
    {
        /// <summary>
        /// Makes the body run only the first time the patched method finishes; a second run would
        /// clone and register every prefab again.
        /// </summary>
        static bool done;
        [HarmonyPostfix]
        static void Postfix()
        {
            // The flag is set before any work, so a run that fails partway is not retried.
            if (done) return; done = true;
            Plugin.PlaceClip = Plugin.LoadClip("Juggernog_Colocar.ogg");
            // Null prefab entries are dropped; this one list feeds template picking, the icon
            // search and the later scans.
            var prefabs = NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab).Where(p => p != null).ToList();
            Sprite hoverIcon = null;
            // The icon comes from the first prefab whose InteractTrigger has one; if none does,
            // hoverIcon stays null and is assigned that way.
            foreach (var p in prefabs)
            {
                var it = p.GetComponentInChildren<InteractTrigger>(true);
                if (it != null && it.hoverIcon != null) { hoverIcon = it.hoverIcon; break; }
            }
            var template = PickTemplate(prefabs);
            // Returning here also skips the ElementalPop, weapon, Wisp Tea and cap setup below.
            if (template == null) { Plugin.Log.LogError("[CyleTia] No se encontro ningun mueble del juego para usar de base."); return; }
            Plugin.Log.LogInfo("[CyleTia] Mueble base: " + template.name);
            foreach (var perk in Perks.All)
            {
                // Id is ModelBase without "Machine", so a ModelBase of "JuggernogMachine" loads
                // "Icon_Juggernog.png"; a missing file leaves Icon null.
                var icon = ModelLoader.LoadTexture("Icon_" + perk.Id + ".png", false, true);
                if (icon != null) perk.Icon = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(0.5f, 0.5f), 100f);
            }
            foreach (var perk in Perks.All)
            {
                // Each perk is built in its own try, so one failure is logged and the others still
                // get built; the failed perk may be left without Prefab or Geo.
                try { Build(perk, template, hoverIcon); } catch (Exception e) { Plugin.Log.LogError($"[CyleTia] Error creando {perk.Name}: {e}"); }
            }
            // The remaining scans run after every perk is built; all but ElementalPop are wrapped,
            // so their errors are only logged.
            ElementalPop.FindResources(prefabs);
            try { MeleeWeapons.Scan(prefabs); }
            catch (Exception e) { Plugin.Log.LogWarning("[Armas] " + e.Message); }
            try { WispTea.LoadAssets(null); }
            catch (Exception e) { Plugin.Log.LogWarning("[Wisp Tea] " + e.Message); }
            try { PerkCaps.Build(prefabs); }
            catch (Exception e) { Plugin.Log.LogError($"[Chapas] Error: {e}"); }
        }

        static void Build(PerkDef perk, GameObject template, Sprite hoverIcon)
        {
            // ----- 1. Clona de red y copia los componentes del mueble -----
            var go = NetworkPrefabs.CloneNetworkPrefab(template, perk.PrefabName);
            // PickTemplate only returns prefabs with a PlaceableShipObject and a mainMesh, so pso
            // and meshFilter are present here.
            var pso = go.GetComponentInChildren<PlaceableShipObject>(true);
            var root = pso.parentObject != null ? pso.parentObject.transform : go.transform;
            var meshFilter = pso.mainMesh;
            var meshRenderer = meshFilter.GetComponent<MeshRenderer>();
            if (meshRenderer == null) meshRenderer = meshFilter.gameObject.AddComponent<MeshRenderer>();
            var shader = meshRenderer.sharedMaterial != null ? meshRenderer.sharedMaterial.shader : null;
            // Taken before the hierarchy is flattened: it keeps the mesh's original offset from
            // the root, which is lost once the mesh transform is reset below.
            var shipToRootEarly = root.worldToLocalMatrix * meshFilter.transform.localToWorldMatrix;
            // capa de colision de la maquina clonada (la del mueble, sea cual sea)
            int colLayer = -1;
            foreach (var col in go.GetComponentsInChildren<Collider>(true))
                if (col != pso.placeObjectCollider && !col.isTrigger && colLayer < 0) colLayer = col.gameObject.layer;
            // 1.a Quita toda la logica del mueble
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (var c in go.GetComponentsInChildren<Component>(true))
                {
                    // Kept: transforms, the network object, ship parenting, the placeable object,
                    // the main mesh filter and renderer, and the placement collider.
                    if (c == null || c is Transform || c is NetworkObject || c is AutoParentToShip || c is PlaceableShipObject || c == meshFilter || c == meshRenderer || c == pso.placeObjectCollider) continue;
                    // Audio sources are never destroyed, only stopped and emptied.
                    if (c is AudioSource a) { a.Stop(); a.playOnAwake = false; a.loop = false; a.clip = null; continue; }  // audio congelado
                    if (pass == 0 && !(c is MonoBehaviour)) continue;  // primero MonoBehaviours
                    try { UnityEngine.Object.DestroyImmediate(c); } catch { }
                }
            }
            // Supplies the rotation offset used just below and the position offset that
            // ApplyHeight rewrites.
            var apts = root.GetComponent<AutoParentToShip>();
            // fuente de audio propia, fuera de toda transmision
            if (root.GetComponent<AudioSource>() == null) root.gameObject.AddComponent<AudioSource>().playOnAwake = false;
            // orientacion y escala de la base de la maquina ya clonada
            var shipMatrix = Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(apts.rotationOffset), root.lossyScale);
            var meshShipBounds = meshFilter.sharedMesh != null ? meshFilter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
            // The template mesh's bounds in ship orientation; only min.y is used, to place the new
            // machine's base where the template's bottom was.
            var shipBounds = TransformBounds(meshShipBounds, shipMatrix * shipToRootEarly);  // medidas de referencia en orientacion del barco
            // 2. reorganiza la jerarquia
            var geomGO = pso.placeObjectCollider != null ? pso.placeObjectCollider.gameObject : pso.gameObject;
            // Distinct is needed because the mesh, collider and placeable object can share one
            // GameObject; after this, all geometry is expressed in root space.
            foreach (var t in new[] { meshFilter.transform, geomGO.transform, pso.transform }.Distinct())
            {
                if (t == root) continue;
                t.SetParent(root, false);
                t.localPosition = Vector3.zero; t.localRotation = Quaternion.identity; t.localScale = Vector3.one;
            }
            // ApplyHeight sets the placement collider's center and size, so it must be a
            // BoxCollider; any other shape is replaced.
            var placeCol = pso.placeObjectCollider as BoxCollider;
            if (placeCol == null)
            {
                if (pso.placeObjectCollider != null) UnityEngine.Object.DestroyImmediate(pso.placeObjectCollider);
                placeCol = geomGO.AddComponent<BoxCollider>();
                pso.placeObjectCollider = placeCol;
            }

            // ----- 3. Materiales y cuerpo solido -----
            var mat = ModelLoader.CreateMaterial(perk.ModelBase, shader, (perk.EmissionTint ?? perk.GlowColor) * perk.SignEmission.Value);
            // The baked mesh has a single submesh (BakeMesh sets only triangles), so one material
            // is enough.
            meshRenderer.sharedMaterials = new[] { mat };          // sin mas submallas: manda el material nuevo
            meshRenderer.enabled = true;
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

            var solidGO = new GameObject("PerkSolid");
            solidGO.transform.SetParent(root, false);
            solidGO.layer = colLayer >= 0 ? colLayer : LayerMask.NameToLayer("Room");   // mismo layer que el cuerpo del mueble
            var solid = solidGO.AddComponent<BoxCollider>();

            // ----- 4. Area interactiva (trigger) -----
            var triggerGo = new GameObject("PerkTrigger");
            triggerGo.transform.SetParent(root, false);
            triggerGo.tag = "InteractTrigger";
            triggerGo.layer = LayerMask.NameToLayer("InteractableObject");
            var trigger = triggerGo.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            var it = triggerGo.AddComponent<InteractTrigger>();
            it.hoverIcon = hoverIcon;
            it.disabledHoverIcon = hoverIcon;
            it.hoverTip = L.T("Comprar " + perk.Name + " : [E]", "Buy " + perk.Name + " : [E]");
            it.disabledHoverTip = "";
            it.interactable = true;
            it.oneHandedItemAllowed = true;
            it.twoHandedItemAllowed = true;
            it.holdInteraction = false;
            it.timeToHold = 0.5f;
            it.timeToHoldSpeedMultiplier = 1f;
            it.holdTip = "";
            it.interactCooldown = true;
            it.cooldownTime = 1f;
            // Every event field gets its own empty instance, so none is null and no listeners are
            // shared.
            it.onInteract = new InteractEvent();
            it.onInteractEarly = new InteractEvent();
            it.onInteractEarlyOtherClients = new InteractEvent();
            it.onStopInteract = new InteractEvent();
            it.onCancelAnimation = new InteractEvent();
            it.holdingInteractEvent = new InteractEventFloat();
            it.stopAnimationString = "";
            it.animationString = "";

            // ----- 5.0 Pantalla: cristal que parpadea -----
            MeshFilter screen = null;
            // A screen is created only when the perk names a screen model; it uses the furniture's
            // shader if that is already HDRP/Lit, otherwise it looks HDRP/Lit up by name.
            if (!string.IsNullOrEmpty(perk.ScreenModel))
            {
                var sgo = new GameObject("PerkScreen");
                sgo.transform.SetParent(root, false);
                screen = sgo.AddComponent<MeshFilter>();
                var srend = sgo.AddComponent<MeshRenderer>();
                var hdShader = shader != null && shader.name == "HDRP/Lit" ? shader : Shader.Find("HDRP/Lit");
                var smat = new Material(hdShader) { name = perk.ScreenModel + "_Mat" };
                var sheet = ModelLoader.LoadTexture(perk.ScreenModel + "_Sheet.jpg", false, false);
                // Without the sheet the material keeps its default values but is still used.
                if (sheet != null)
                {
                    // Clamp stops frames at the sheet's edges from sampling the opposite edge.
                    sheet.wrapMode = TextureWrapMode.Clamp;
                    smat.SetTexture("_BaseColorMap", sheet);
                    smat.SetColor("_BaseColor", Color.white);
                    smat.SetTexture("_EmissiveColorMap", sheet);
                    smat.EnableKeyword("_EMISSIVE_COLOR_MAP");
                    smat.SetFloat("_UseEmissiveIntensity", 0f);
                    smat.SetColor("_EmissiveColor", Color.white * 0.9f);
                    smat.SetFloat("_EmissiveExposureWeight", 0f);
                    smat.SetFloat("_Smoothness", 0.8f);
                }
                // Re-syncs HDRP keywords after the property changes; any error is ignored.
                try { UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(smat); } catch { }
                srend.sharedMaterial = smat;
                srend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                var flip = sgo.AddComponent<ScreenFlipbook>();
                // Defaults are a 4×4 sheet with 16 frames at 10 fps.
                flip.columns = perk.ScreenCols; flip.rows = perk.ScreenRows;
                flip.frameCount = perk.ScreenFrames; flip.framesPerSecond = perk.ScreenFps;
            }
            // ----- 5. Componente con la logica de la maquina -----
            var machine = root.gameObject.AddComponent<PerkMachine>();
            machine.perkIndex = perk.Index;
            machine.trigger = it;

            // Holds everything ApplyHeight needs to rebuild the machine later.
            perk.Geo = new MachineGeometry
            {
                Root = root, Mesh = meshFilter, Pso = pso, PlaceCol = placeCol, Solid = solid,
                Trigger = trigger, Machine = machine, Apts = apts, ShipToRoot = shipMatrix.inverse,
                Model = ModelLoader.LoadMesh(perk.ModelBase + ".tsm"),
                Screen = screen,
                ScreenModel = string.IsNullOrEmpty(perk.ScreenModel) ? null : ModelLoader.LoadMesh(perk.ScreenModel + ".tsm"),
                BasePositionOffset = apts.positionOffset + new Vector3(0f, shipBounds.min.y, 0f)
            };
            // Needs Geo to be set; if the model did not load, ApplyHeight returns at once and the
            // template's own mesh stays, drawn with the perk material.
            ApplyHeight(perk);
            perk.BottleMesh = ModelLoader.LoadMesh(perk.BottleBase + ".tsm");
            perk.BottleMaterial = ModelLoader.CreateMaterial(perk.BottleBase, shader, Color.black);
            perk.Jingle = Plugin.LoadClip(perk.JingleFile);
            perk.Buy = Plugin.LoadClip(perk.BuyFile);
            // The placement sound is replaced only if the clip loaded.
            if (Plugin.PlaceClip != null) pso.placeObjectSFX = Plugin.PlaceClip;   // a cargo del juego, sin parcheo

            // ----- 6. Registro: NetworkPrefabs + Unlockables -----
            perk.Prefab = go;
            var unlockable = new UnlockableItem
            {
                unlockableName = perk.UnlockableName,
                prefabObject = go,
                unlockableType = 1,     // 1 = mueble del barco
                IsPlaceable = true,
                spawnPrefab = true,
                alwaysInStock = true,
                canBeStored = true,
                maxNumber = 1,
                luckValue = 0f,
            };
            TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
            node.name = perk.PrefabName + "InfoNode";
            node.clearPreviousText = true;
            node.maxCharactersToType = 25;
            node.displayText = Perks.InfoText(perk);
            // The price is read once here; a later change to MachinePrice does not reach this
            // registration.
            Unlockables.RegisterUnlockable(unlockable, StoreType.ShipUpgrade,
                                           null, null,
                                           node, perk.MachinePrice.Value);
            Plugin.Log.LogInfo($"[CyleTia] {perk.Name} registrada en la tienda por ${perk.MachinePrice.Value}.");
        }

        /// <summary>Redimensiona la maquina ya construida: escala de la malla horneada, zona que bloquea la colocacion y zona interactiva, todo a la vez.</summary>
        internal static void ApplyHeight(PerkDef perk)
        {
            // Returns early when the machine was never built or its model failed to load.
            var g = perk.Geo;
            if (g == null || g.Model == null) return;
            float h = perk.Height;
            // Example: h = 2.0 with HeightAdjust 0 gives mp.y = -1; a model spanning y 0 to 1,
            // scaled by 2, then spans -1 to 1 around the root, and the root is lifted 1 m by the
            // offset below, so the bottom meets the base.
            var mp = new Vector3(0f, -h * 0.5f + perk.HeightAdjust.Value, 0f);  // HeightAdjust sube o baja lo que se ve
            g.Pso.yOffset = h * 0.5f;
            g.Apts.positionOffset = g.BasePositionOffset + new Vector3(0f, h * 0.5f, 0f);
            var local = Matrix4x4.TRS(mp, Quaternion.Euler(0f, perk.RotationY.Value, 0f), Vector3.one * h);
            // Model space to ship orientation to root-local space.
            var ship = g.ShipToRoot * local;                                  // local -> barco -> raiz del mueble
            // A new mesh is baked on every call, so the same scale and rotation reach the visible
            // mesh and the screen.
            g.Mesh.sharedMesh = BakeMesh(g.Model, ship, perk.ModelBase + "_Baked");  // malla recolocada en espacio local del mueble
            if (g.Screen != null && g.ScreenModel != null)
                g.Screen.sharedMesh = BakeMesh(g.ScreenModel, ship, perk.ScreenModel + "_Baked");
            // The model's bounds after height scaling and rotation, in ship orientation; all three
            // colliders derive from them.
            var mb = TransformBounds(g.Model.bounds, local);
            // zona que bloquea la colocacion
            var placeB = TransformBounds(Shrink(mb, 0.9f, 0.08f, 0.08f), g.ShipToRoot);
            g.PlaceCol.center = placeB.center; g.PlaceCol.size = placeB.size;
            // The solid body is 95% as wide and deep, starts 0.05 above the bottom and keeps the
            // full top.
            var solidB = TransformBounds(Shrink(mb, 0.95f, 0.05f, 0f), g.ShipToRoot);
            g.Solid.center = solidB.center; g.Solid.size = solidB.size;
            var triggerB = TransformBounds(mb, g.ShipToRoot);
            // The trigger covers the full bounds, enlarged by 3%.
            g.Trigger.center = triggerB.center; g.Trigger.size = triggerB.size * 1.03f;
            // Light and audio points go through the same matrix, so they follow height and
            // rotation changes; the audio point (0, 0.6, 0.1) scales with h.
            g.Machine.signLightLocal = ship.MultiplyPoint3x4(perk.SignLightModel);       // la luz sigue su cartel, colocado a mano por perk
            g.Machine.baseLightLocal = ship.MultiplyPoint3x4(perk.BaseLightModel);
            g.Machine.audioLocal = ship.MultiplyPoint3x4(new Vector3(0f, 0.6f, 0.1f));
            g.BuiltHeight = h;
            Plugin.Log.LogInfo($"[CyleTia] {perk.Name}: altura {h:0.00} m");
        }

        /// <summary>Mueble elegido como base: el del config; si no, uno preferido o el primero que apoye en el suelo.</summary>
        static readonly string[] Preferred = { "PlushiePJManContainer", "DogHouse", "FishBowlContainer", "SofaChairContainer", "PumpkinUnlockableContainer", "WelcomeMatContainer" };

        /// <summary>
        /// Returns null only when no prefab has a PlaceableShipObject with a mainMesh.
        /// </summary>
        static GameObject PickTemplate(List<GameObject> prefabs)
        {
            string wanted = Plugin.PlantillaMueble.Value?.Trim();
            var usable = new List<GameObject>();
            foreach (var p in prefabs)
            {
                var pso = p.GetComponentInChildren<PlaceableShipObject>(true);
                if (pso == null || pso.mainMesh == null) continue;
                var apts = p.GetComponent<AutoParentToShip>();
                // Floor-based means the root's AutoParentToShip is the placeable object's parent
                // and there is no secondary parent.
                bool floorBase = apts != null && pso.parentObject == apts && pso.parentObjectSecondary == null;
                // The configured name is checked before the floor test, so it skips that test but
                // still needs a placeable object with a mesh.
                if (!string.IsNullOrEmpty(wanted) && p.name == wanted) return p;
                if (floorBase) usable.Add(p);
            }
            // entre las de suelo: las preferidas si existen; si no, la primera que no vaya en pared, y si no cualquiera
            foreach (var name in Preferred)
            {
                var hit = usable.FirstOrDefault(p => p.name == name);
                if (hit != null) return hit;
            }
            // Order: preferred names in list order, then the first usable prefab not allowed on
            // walls, then any usable prefab.
            return usable.FirstOrDefault(p => !p.GetComponentInChildren<PlaceableShipObject>(true).AllowPlacementOnWalls)
                   ?? usable.FirstOrDefault();
        }

        /// <summary>
        /// Scales the x and z extents by xz around the center, raises min.y by bottom and lowers
        /// max.y by top; example: xz 0.9 turns a 1 m width into 0.9 m.
        /// </summary>
        static Bounds Shrink(Bounds b, float xz, float bottom, float top)
        {
            var r = new Bounds();
            var e = b.extents;
            r.SetMinMax(new Vector3(b.center.x - e.x * xz, b.min.y + bottom, b.center.z - e.z * xz),
                        new Vector3(b.center.x + e.x * xz, b.max.y - top, b.center.z + e.z * xz));
            return r;
        }

        /// <summary>
        /// Transforms all eight corners and encapsulates them, giving an axis-aligned box around
        /// the moved box; a 1 m cube turned 45° about Y becomes about 1.414 m wide in x and z.
        /// </summary>
        internal static Bounds TransformBounds(Bounds b, Matrix4x4 m)
        {
            var c = b.center; var e = b.extents;
            var r = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
            // Bits 0, 1 and 2 of i choose the sign of x, y and z, so the eight values of i visit
            // every corner once.
            for (int i = 0; i < 8; i++)
                r.Encapsulate(m.MultiplyPoint3x4(c + Vector3.Scale(e, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return r;
        }

        /// <summary>
        /// Moves positions by m and normals by its inverse transpose, which keeps them
        /// perpendicular under non-uniform scale. Only vertices, normals, uv and triangles are
        /// copied.
        /// </summary>
        static Mesh BakeMesh(Mesh src, Matrix4x4 m, string name)
        {
            // Unity returns copies of these arrays, so the source mesh is left unchanged.
            var v = src.vertices;
            var n = src.normals;
            var t = src.triangles;
            var nm = m.inverse.transpose;
            for (int i = 0; i < v.Length; i++)
            {
                v[i] = m.MultiplyPoint3x4(v[i]);
                n[i] = nm.MultiplyVector(n[i]).normalized;
            }
            // A negative determinant means m mirrors the mesh; swapping two indices per triangle
            // restores its winding.
            if (m.determinant < 0f)
                for (int i = 0; i < t.Length; i += 3) { int s = t[i + 1]; t[i + 1] = t[i + 2]; t[i + 2] = s; }
            // The index format is copied so that a source with 32-bit indices keeps them.
            var mesh = new Mesh { name = name, indexFormat = src.indexFormat };
            mesh.vertices = v; mesh.normals = n;
            mesh.uv = src.uv;
            mesh.triangles = t;
            mesh.RecalculateBounds();
            // Tangents are recomputed from the moved positions, normals and uv.
            mesh.RecalculateTangents();
            return mesh;
        }
    }
}
