using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AdvancedPortal
{
    // Lets the portal window refresh itself every frame.
    public sealed class PortalWindowWatch : MonoBehaviour
    {
        /// <summary>
        /// Runs every frame while this component is enabled, so the window is rechecked
        /// continuously.
        /// </summary>
        private void Update()
        {
            PortalWindow.Watch();
        }
    }

    // Colours a button's label by its enabled state and shows its edge only while enabled.
    public sealed class PortalButtonTint : MonoBehaviour
    {
        public Button Target;
        public TMP_Text Label;
        public GameObject Edge;
        public Color Colour;

        private void Update()
        {
            // Without a button there is no state to show, so label and edge keep their last look.
            if (Target == null)
            {
                return;
            }
            bool on = Target.interactable;
            if (Label != null)
            {
                // A disabled button always gets this fixed grey, whatever Colour holds.
                Label.color = on ? Colour : new Color(0.5f, 0.48f, 0.45f, 1f);
            }
            // Checking first skips SetActive on frames where the edge already matches.
            if (Edge != null && Edge.activeSelf != on)
            {
                Edge.SetActive(on);
            }
        }
    }
}
