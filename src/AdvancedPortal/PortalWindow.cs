using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AdvancedPortal
{
    // The window that lists the portals the server knows; the one chosen becomes the destination
    // of the portal the window was opened from.
    internal static class PortalWindow
    {
        private static GameObject root;
        private static RectTransform list;
        private static AdvancedPortalPiece portal;

        private static readonly Color LabelColour = new Color(1f, 0.9f, 0.75f, 1f);

        /// <summary>
        /// True while the window is shown; the patches on input, inventory, cursor and menu read it.
        /// </summary>
        internal static bool IsOpen => root != null && root.activeSelf;

        internal static void Open(AdvancedPortalPiece piece)
        {
            if (root == null)
            {
                Build();
            }
            portal = piece;
            Clear();
            root.SetActive(true);
            // The server answers with AP_PortalListReply, whose handler fills the window.
            ZPackage pkg = new ZPackage();
            pkg.Write(piece.Id);
            ZRoutedRpc.instance.InvokeRoutedRPC("AP_PortalList", pkg);
        }

        internal static void Fill(List<AdvancedPortals.Entry> entries)
        {
            // A list that arrives after the window was closed is dropped.
            if (!IsOpen || portal == null)
            {
                return;
            }
            Clear();
            AddButton("(no destination)", ZDOID.None, false);
            foreach (AdvancedPortals.Entry entry in entries)
            {
                float distance = Vector3.Distance(portal.transform.position, entry.Pos);
                AddButton(entry.Name + "  (" + (entry.Advanced ? "Advanced Portal" : "portal") + ", "
                    + distance.ToString("0") + " m" + (entry.Busy ? ", connected elsewhere" : "") + ")", entry.Id, entry.Busy);
            }
        }

        internal static void Close()
        {
            if (root != null)
            {
                root.SetActive(false);
            }
            portal = null;
        }

        // Closes the window once its portal is gone or there is no local player.
        internal static void Watch()
        {
            if (portal == null || portal.Id.IsNone() || Player.m_localPlayer == null)
            {
                Close();
            }
        }

        private static void Choose(ZDOID target)
        {
            if (portal != null && ZRoutedRpc.instance != null)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(portal.Id);
                pkg.Write(target);
                ZRoutedRpc.instance.InvokeRoutedRPC("AP_PortalSet", pkg);
            }
            Close();
        }

        // The window is made once, in code, as a screen-space canvas with a panel and a list.
        private static void Build()
        {
            root = new GameObject("Advanced Portal window", typeof(RectTransform));
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100;
            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            root.AddComponent<GraphicRaycaster>();
            root.AddComponent<PortalWindowWatch>();

            RectTransform panel = Rect("panel", root.transform, new Vector2(540f, 660f), Vector2.zero);
            panel.gameObject.AddComponent<Image>().color = new Color(0.1f, 0.09f, 0.08f, 0.92f);
            TextMeshProUGUI title = Rect("title", panel, new Vector2(500f, 40f), new Vector2(0f, 300f)).gameObject.AddComponent<TextMeshProUGUI>();
            title.text = "Choose the destination";
            title.fontSize = 28f;
            title.alignment = TextAlignmentOptions.Center;
            title.color = LabelColour;
            list = Rect("list", panel, new Vector2(500f, 580f), new Vector2(0f, -20f));
            root.SetActive(false);
        }

        private static RectTransform Rect(string name, Transform parent, Vector2 size, Vector2 position)
        {
            RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            return rect;
        }

        // One button a portal, top down; its tint greys it while it is not interactable.
        private static void AddButton(string text, ZDOID target, bool busy)
        {
            int index = list.childCount;
            RectTransform rect = Rect("button " + index, list, new Vector2(480f, 34f), new Vector2(0f, 270f - index * 38f));
            Image background = rect.gameObject.AddComponent<Image>();
            background.color = new Color(0.25f, 0.22f, 0.18f, 1f);
            GameObject edge = Rect("edge", rect, new Vector2(4f, 34f), new Vector2(-238f, 0f)).gameObject;
            edge.AddComponent<Image>().color = new Color(0.35f, 0.75f, 1f, 1f);
            TextMeshProUGUI label = Rect("label", rect, new Vector2(460f, 34f), Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = 20f;
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.color = LabelColour;

            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = background;
            button.interactable = !busy;
            button.onClick.AddListener(() => Choose(target));

            PortalButtonTint tint = rect.gameObject.AddComponent<PortalButtonTint>();
            tint.Target = button;
            tint.Label = label;
            tint.Edge = edge;
            tint.Colour = LabelColour;
        }

        private static void Clear()
        {
            for (int i = list.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(list.GetChild(i).gameObject);
            }
        }
    }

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
