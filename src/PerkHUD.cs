/*
 * Shows the icons of the local player's perks in a row in the HUD. Create builds, once the HUD
 * exists, a container pinned to the bottom-left corner of the HUD and one hidden Image per perk
 * that has an icon. Tick runs on every call: it hides everything while the HUD option is off,
 * builds the container lazily, and then shows, greys out, sizes and places the icons of the perks
 * the living local player holds.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;

namespace CyleTia
{
    /// <summary>
    /// Icons of the active perks, in a row anchored to the bottom-left corner of the HUD.
    /// </summary>
    internal static class PerkHUD
    {
        private static RectTransform container;
        /// <summary>
        /// Create keys each icon by PerkDef.Index, while Tick looks the icons up by position in
        /// Perks.All.
        /// </summary>
        private static readonly Dictionary<int, Image> icons = new Dictionary<int, Image>();

        internal static void Tick(PlayerControllerB me)
        {
            if (!Perks.HudEnabled.Value)
            {
                if (container != null) container.gameObject.SetActive(false);
                return;
            }
            // Create returns false until HUDManager and its HUDContainer exist, so Tick keeps
            // retrying on later calls.
            if (container == null && !Create()) return;
            container.gameObject.SetActive(true);

            bool alive = me != null && !me.isPlayerDead;
            float size = Perks.HudIconSize.Value;
            float step = size * 0.15f;
            // Counts only visible icons, so hidden perks leave no gap. For example, with a size of
            // 40 the step is 6, so the third visible icon sits at x = 2 * 46 = 92.
            int shown = 0;
            for (int i = 0; i < Perks.All.Count; i++)
            {
                PerkDef perk = Perks.All[i];
                if (!icons.TryGetValue(i, out Image img) || img == null) continue;

                // A dead player or a perk not held deactivates the icon instead of leaving it
                // visible.
                bool show = alive && perk.LocalHasPerk;
                if (img.gameObject.activeSelf != show) img.gameObject.SetActive(show);
                if (!show) continue;

                // Perk on cooldown: its icon is greyed out
                Color color = (perk.Kind == PerkKind.ElementalPop && !ElementalPop.CooldownReady)
                    || (perk.Kind == PerkKind.WispTea && !WispTea.CooldownReady)
                    ? new Color(0.35f, 0.35f, 0.35f, 0.75f) : Color.white;
                if (img.color != color) img.color = color;
                RectTransform rt = img.rectTransform;
                rt.sizeDelta = new Vector2(size, size);
                rt.anchoredPosition = new Vector2(shown * (size + step), 0f);
                shown++;
            }
        }

        private static bool Create()
        {
            HUDManager hud = HUDManager.Instance;
            if (hud == null || hud.HUDContainer == null) return false;

            container = new GameObject("LorvavioPerkIcons", typeof(RectTransform)).GetComponent<RectTransform>();
            container.SetParent(hud.HUDContainer.transform, false);
            container.anchorMin = container.anchorMax = new Vector2(0f, 0f);
            container.pivot = new Vector2(0f, 0f);
            container.anchoredPosition = new Vector2(Perks.HudMarginX.Value, Perks.HudMarginY.Value);
            container.sizeDelta = new Vector2(10f, 10f);

            // Create runs only while the container is null, so clearing here drops any old entries
            // before the map is filled again.
            icons.Clear();
            foreach (PerkDef perk in Perks.All)
            {
                // Perks without an icon get no entry, so Tick skips them.
                if (perk.Icon == null) continue;

                GameObject go = new GameObject("Icon_" + perk.ModelBase, typeof(RectTransform));
                RectTransform rt = go.GetComponent<RectTransform>();
                rt.SetParent(container, false);
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 0f);
                rt.pivot = new Vector2(0f, 0f);
                Image img = go.AddComponent<Image>();
                img.sprite = perk.Icon;
                img.preserveAspect = true;
                img.raycastTarget = false;
                go.SetActive(false);
                icons[perk.Index] = img;
            }
            Plugin.Log.LogInfo($"[CyleTia] Iconos de perks creados en el HUD ({icons.Count})");
            return true;
        }
    }
}
