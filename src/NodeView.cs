/*
 * Builds and drives one clickable skill node in the tree UI. Create assembles the child graphics
 * (a transparent hit image, glow, a circular mask holding the icon and initials, the ring, rank
 * pips and a name label) and keeps references to them. Refresh must then be called with a tree to
 * load the icon and recolor every part from Progress rank and purchase checks. Update reads the
 * canBuyNow flag that Refresh leaves behind to pulse the ring each frame. The pointer handlers
 * forward clicks and hover to TreeWindow.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PeltaLix.DemigodTree
{
    /// <summary>One skill orb: ring around the icon, clipped to its circle,
    /// glow when learned, name and tooltip on hover, rank pips,
    /// and a gently pulsing ring when this tree can buy it.
    /// LMB / RMB via Click.</summary>
    internal sealed class NodeView : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Backdrop tints for the placeholder circle; any kind other than Passive, KeyPassive
        /// included, gets the ability brown.
        /// </summary>
        private static readonly Color PassiveBg = new Color(0.16f, 0.27f, 0.47f), AbilityBg = new Color(0.43f, 0.24f, 0.08f);

        private NodeDef def;
        private RawImage icon, glowImg, ringImg;
        private Image placeholderBg;
        private Text placeholderText;
        private readonly List<Image> pips = new List<Image>();
        /// <summary>
        /// Once iconLoaded turns true, later Refresh calls skip the texture lookup; canBuyNow
        /// caches the last Refresh result for Update.
        /// </summary>
        private bool iconLoaded, canBuyNow;
        /// <summary>
        /// Resting ring color chosen in Refresh; Update lerps away from it and restores it when
        /// pulsing stops.
        /// </summary>
        private Color ringBase;

        private void Update()
        {
            // Does nothing while no ring has been built.
            if (ringImg == null) return;
            if (!canBuyNow || !Plugin.HighlightAffordable.Value)
            {
                ringImg.color = ringBase;
                ringImg.rectTransform.localScale = Vector3.one;
                return;
            }
            // gentle pulse: lerp toward warm gold-white, plus a 5 % size pulse
            float s = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 4f);
            // s cycles between 0 and 1 every 2π/4 ≈ 1.57 s of unscaled time, so the pulse keeps
            // running while the game is paused; at s = 1 the ring is fully gold-white and 1.05×
            // its size.
            ringImg.color = Color.Lerp(ringBase, new Color(1f, 0.95f, 0.7f, 1f), s);
            ringImg.rectTransform.localScale = Vector3.one * (1f + 0.05f * s);
        }

        public static NodeView Create(NodeDef n, Transform parent, Vector2 pos, Font font)
        {
            float size = TreeWindow.SizeOf(n);
            // The node is a square of SizeOf(n), and every child below is placed relative to its
            // center.
            var go = TreeWindow.Rect("Node_" + n.Id, parent, pos, new Vector2(size, size));
            var nv = go.gameObject.AddComponent<NodeView>();
            nv.def = n;

            var hit = go.gameObject.AddComponent<Image>();
            // Fully transparent but still a raycast target, so the whole square receives pointer
            // events while every child has raycastTarget turned off.
            hit.color = new Color(0, 0, 0, 0);            // raycast target

            // glow shown on learned nodes, bigger than the node itself
            nv.glowImg = TreeWindow.Rect("Glow", go, Vector2.zero, Vector2.one * size * 1.6f).gameObject.AddComponent<RawImage>();
            nv.glowImg.texture = Icons.Glow;
            nv.glowImg.raycastTarget = false;

            // everything inside the circle is clipped: round mask image doubles as the placeholder backdrop
            var maskRect = TreeWindow.Rect("Mask", go, Vector2.zero, Vector2.one * (size - 4));
            var bg = maskRect.gameObject.AddComponent<Image>();
            bg.sprite = Icons.Circle;
            bg.raycastTarget = false;
            // showMaskGraphic keeps the circle visible as the tinted backdrop while it clips the
            // icon and letters.
            maskRect.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            nv.placeholderBg = bg;
            bg.color = n.Kind == NodeKind.Passive ? PassiveBg : AbilityBg;

            nv.icon = TreeWindow.Rect("Icon", maskRect, Vector2.zero, Vector2.one * (size - 4)).gameObject.AddComponent<RawImage>();
            nv.icon.raycastTarget = false;

            // placeholder glyph = initials of the name
            string initials = string.Concat(n.Name.Split(' ').Where(w => w.Length > 0).Select(w => w[0])).ToUpperInvariant();
            // Initials take the first letter of each word, so "fire ward" gives "FW"; empty words
            // from repeated spaces are skipped. The font size is 32 % of the node size.
            nv.placeholderText = TreeWindow.Label(maskRect, "Letters", Vector2.zero, Vector2.one * size, font, (int)(size * 0.32f),
                new Color(1f, 0.92f, 0.78f), TextAnchor.MiddleCenter);
            nv.placeholderText.text = initials;

            // ornate ring around the icon
            nv.ringImg = TreeWindow.Rect("Ring", go, Vector2.zero, Vector2.one * size * 1.12f).gameObject.AddComponent<RawImage>();
            nv.ringImg.texture = Icons.Ring;
            nv.ringImg.raycastTarget = false;

            for (int k = 0; k < n.MaxRank; k++)
            {
                // Pips sit 15 units apart and are centered under the node; with MaxRank 3 they
                // land at x = -15, 0 and 15.
                var pip = TreeWindow.Rect("Pip" + k, go, new Vector2((k - (n.MaxRank - 1) / 2f) * 15f, -size / 2 - 6), new Vector2(11, 11)).gameObject.AddComponent<Image>();
                pip.sprite = Icons.Circle;
                pip.raycastTarget = false;
                nv.pips.Add(pip);
            }

            int fs = n.Kind == NodeKind.KeyPassive ? 22 : (size > 60 ? 15 : 13);
            // The name drops further (22 instead of 14) when pips occupy the space under the node.
            float nameY = -size / 2 - (n.MaxRank > 0 ? 22 : 14);
            TreeWindow.Label(go, "Name", new Vector2(0, nameY), new Vector2(220, 24), font, fs,
                new Color(0.92f, 0.86f, 0.75f), TextAnchor.UpperCenter).text = n.Kind == NodeKind.KeyPassive ? n.Name.ToUpperInvariant() : n.Name;

            return nv;
        }

        public void Refresh(GodTree tree)
        {
            // Loading is retried on each Refresh until a texture is found, and the initials show
            // until then.
            if (!iconLoaded)
            {
                var tex = Icons.Get(def.Icon, tree.God);
                if (tex != null) { icon.texture = tex; iconLoaded = true; }
                icon.enabled = iconLoaded;
                placeholderText.enabled = !iconLoaded;
            }

            int r = Progress.RankOf(tree.God, def.Id);
            // KeyPassive nodes and non-purchasable abilities count as learned whatever their rank.
            bool learned = def.Kind == NodeKind.KeyPassive || (def.Kind == NodeKind.Ability && !def.Purchasable) || r > 0;
            bool canBuy = def.Purchasable && Progress.CanRankUp(tree, def, out _);

            // Three brightness tiers; an unlearned node that cannot be bought is overridden with a
            // dark warm gray.
            float brightness = learned ? 1f : canBuy ? 0.7f : 0.35f;
            var basic = new Color(brightness, brightness, brightness, 1f);
            if (!learned && !canBuy) basic = new Color(0.32f, 0.31f, 0.3f, 1f);
            icon.color = basic;
            placeholderText.color = new Color(1f, 0.92f, 0.78f, learned ? 1f : 0.45f);
            var baseBg = def.Kind == NodeKind.Passive ? PassiveBg : AbilityBg;
            // Under a loaded icon the backdrop is white; otherwise the kind tint is dimmed to 45 %
            // while unlearned.
            placeholderBg.color = iconLoaded ? Color.white : new Color(baseBg.r * (learned ? 1f : 0.45f), baseBg.g * (learned ? 1f : 0.45f), baseBg.b * (learned ? 1f : 0.45f), 1f);
            glowImg.enabled = learned;
            ringBase = learned ? Color.white : (canBuy ? new Color(1f, 0.85f, 0.6f, 1f) : new Color(0.55f, 0.5f, 0.45f, 1f));
            ringImg.color = ringBase;
            canBuyNow = canBuy;
            // Resets the scale so a pulse stopped mid-cycle does not leave the ring enlarged.
            if (!canBuy) ringImg.rectTransform.localScale = Vector3.one;

            for (int k = 0; k < pips.Count; k++)
            {
                // Pip k stands for rank k+1 and is filled when k < r, purple if that rank costs
                // ascendancy and gold otherwise; with r = 2, pips 0 and 1 are filled.
                bool asc = Progress.RankCostsAscendancy(def, k + 1);
                pips[k].color = k < r
                    ? (asc ? new Color(0.71f, 0.55f, 1f) : new Color(0.94f, 0.67f, 0.24f))
                    : (asc ? new Color(0.24f, 0.18f, 0.33f) : new Color(0.2f, 0.2f, 0.22f));
            }
        }

        public void OnPointerClick(PointerEventData e)
        {
            // Non-purchasable nodes ignore clicks, and the middle button is ignored.
            if (!def.Purchasable) return;
            if (e.button == PointerEventData.InputButton.Left) TreeWindow.Click(def, right: false);
            else if (e.button == PointerEventData.InputButton.Right) TreeWindow.Click(def, right: true);
        }

        public void OnPointerEnter(PointerEventData e) { TreeWindow.ShowTip(def); }
        /// <summary>
        /// Passing null clears the tooltip.
        /// </summary>
        public void OnPointerExit(PointerEventData e) { TreeWindow.ShowTip(null); }
    }
}
