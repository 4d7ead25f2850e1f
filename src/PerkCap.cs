using UnityEngine;

namespace CyleTia
{
    /// <summary>
    /// Behavior of a bottle cap: it is scrap (it can be sold for money), but it shows up in the
    /// scanner as a special item ("Item" category) and gets a radar icon.
    /// </summary>
    public class PerkCap : MonoBehaviour
    {
        /// <summary>Index in Perks.All of the perk this cap belongs to.</summary>
        public int perkIndex;

        private bool logged;

        private void Start()
        {
            GrabbableObject grab = GetComponent<GrabbableObject>();

            // The cap is scrap but reads as a special item on the scanner; the scrap value is
            // copied to the node
            ScanNodeProperties node = GetComponentInChildren<ScanNodeProperties>(true);
            if (node != null)
            {
                node.nodeType = 2; // Item
                // Only a positive scrap value is copied; otherwise the node keeps its own.
                if (grab != null && grab.scrapValue > 0) node.scrapValue = grab.scrapValue;
            }
        }

        private void Update()
        {
            GrabbableObject grab = GetComponent<GrabbableObject>();
            if (grab == null) return;

            // The placed instances do not create their own radar icon
            if (grab.radarIcon == null && !grab.isHeld && RoundManager.Instance != null && RoundManager.Instance.mapPropsContainer != null
                && StartOfRound.Instance != null && StartOfRound.Instance.itemRadarIconPrefab != null)
            {
                grab.radarIcon = Object.Instantiate(StartOfRound.Instance.itemRadarIconPrefab, RoundManager.Instance.mapPropsContainer.transform).transform;
            }

            // Logs once per instance.
            if (!logged)
            {
                logged = true;
                ScanNodeProperties node = GetComponentInChildren<ScanNodeProperties>(true);
                Plugin.Log.LogInfo($"[Chapas] {grab.itemProperties?.itemName}: chatarra={grab.itemProperties?.isScrap} valor={grab.scrapValue} nodoEscaneo={(node != null ? $"{node.gameObject.activeInHierarchy}/tipo {node.nodeType}/renderer {node.GetComponent<Renderer>() != null}" : "no")} radar={grab.radarIcon != null}");
            }
        }
    }
}
