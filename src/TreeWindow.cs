using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace PeltaLix.DemigodTree
{
    // The in-game tree. A Canvas in the GUIManager's custom GUI group, built
    // entirely in code.
    internal static class TreeWindow
    {
        public static bool IsOpen
        {
            get { return root != null && root.activeSelf; }
        }

        // A click that closes the window must not also count as a click on the
        // UI underneath it.
        public static bool ClosedThisFrame
        {
            // closedFrame starts at -1, so this is false until the first Close, and true only for
            // the rest of the frame in which Close ran.
            get { return closedFrame == Time.frameCount; }
        }

        public static void Rebuild()
        {
            if (root == null)
            {
                return;
            }
            // Nodes are cached per tree and per size, so rebuilding has to start
            // from nothing or stale widgets get reused.
            bool wasOpen = IsOpen;
            if (wasOpen)
            {
                // Closing first releases the input block and stamps closedFrame. Destroying an
                // open root would skip both.
                Close();
            }
            // Destroy only takes effect at the end of the frame, so the old canvas still exists
            // while Open builds the new one below.
            UnityEngine.Object.Destroy(root);
            root = null;
            tree = null;
            resetLabel = null;
            // A pending confirmation must not survive the rebuild and be confirmed by a click on
            // the new widgets.
            pendingId = null;
            views.Clear();
            lines.Clear();
            if (wasOpen)
            {
                Open();
            }
        }

        public static void Open()
        {
            string god = Nd.LocalGod();
            GodTree t = TreeDefs.For(god);
            if (god == null)
            {
                Nd.Message("Choose a demigod first (Demigod Runestone).");
                return;
            }
            if (t == null)
            {
                Nd.Message(god + " doesn't have a tree yet.");
                return;
            }
            if (GUIManager.CustomGUIFront == null)
            {
                return; // no UI this frame; the toggle key retries next frame
            }
            // Compared by reference, so any other GodTree instance causes a rebuild, even one that
            // would compare equal.
            if (root == null || tree != t)
            {
                Build(t);
            }
            root.SetActive(true);
            // Runs on every open so that a resized game window or a changed WindowScale takes
            // effect without a rebuild.
            FitPanelToScreen();
            GUIManager.BlockInput(true);
            Refresh();
            // ShowTip can get here through pointer events fired while the root
            // was still inactive; the description must not be one of them.
            ShowTip(null);
        }

        public static void Close()
        {
            if (root == null || !root.activeSelf)
            {
                return;
            }
            root.SetActive(false);
            closedFrame = Time.frameCount;
            GUIManager.BlockInput(false);
        }

        // Built on first open, and again if another demigod's tree is asked for.
        // A few dozen objects; not something to keep one of per god.
        private static void Build(GodTree t)
        {
            if (root != null)
            {
                UnityEngine.Object.Destroy(root);
            }
            views.Clear();
            lines.Clear();
            tree = t;
            Font font = GUIManager.Instance.AveriaSerifBold;

            root = new GameObject("NorseDemigodsTree", typeof(RectTransform));
            root.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
            RectTransform canvas = (RectTransform)root.transform;
            canvas.anchorMin = Vector2.zero;
            canvas.anchorMax = Vector2.one;
            canvas.offsetMin = canvas.offsetMax = Vector2.zero;

            // A dim cover over the whole screen: the window is an overlay, and
            // clicks that land on it must not fall through to the map, the
            // build menu or the crafting list behind it.
            Image shade = root.AddComponent<Image>();
            // ShadeOpacity is a percentage. For example, 60 gives alpha 0.6, and anything above
            // 100 is treated as fully opaque.
            shade.color = new Color(0f, 0f, 0f, Mathf.Clamp(Plugin.ShadeOpacity.Value, 0f, 100f) / 100f);
            // Unity only calls Update on an active object, so this periodic refresh runs only
            // while the window is shown.
            root.AddComponent<Ticker>();

            // One panel. The tree renders centred on it, so FitTree can
            // rescale it with the centre still the centre.
            RectTransform panel = Rect("Panel", root.transform, Vector2.zero, new Vector2(PanelW, PanelH));
            Image background = panel.gameObject.AddComponent<Image>();
            // Clipped to the panel, or a large tree draws across its edges.
            panel.gameObject.AddComponent<RectMask2D>();
            background.color = new Color(0.055f, 0.055f, 0.075f, 0.97f);
            Outline border = panel.gameObject.AddComponent<Outline>();
            border.effectColor = new Color(0.55f, 0.38f, 0.16f, 0.9f);
            border.effectDistance = new Vector2(2f, -2f);
            panelRt = panel;
            treeRoot = Rect("Tree", panel, Vector2.zero, Vector2.zero);
            // Must be set before Backsplash, NodeView.Create and FitTree, because SizeOf reads it.
            // More than six passives shrink each passive from 76 to 68 before the size setting is
            // applied.
            manyPassives = t.Nodes.Count(x => x.Kind == NodeKind.Passive) > 6;
            // Called before the Lines and Nodes groups are created. Its glow, rings and portrait
            // go into treeRoot first and so draw beneath the connectors and nodes. It also
            // replaces the background colour set above.
            Backsplash(panel, background, t);

            title = Label(panel, "Title", new Vector2(-860f, 500f), new Vector2(900f, 44f),
                          font, FontSize(32), Amber, TextAnchor.UpperLeft);
            points = Label(panel, "Points", new Vector2(-860f, 452f), new Vector2(1400f, 30f),
                           font, FontSize(18), Muted, TextAnchor.UpperLeft);
            hint = Label(panel, "Hint", new Vector2(495f, -510f), new Vector2(TipW, 80f),
                         font, FontSize(15), Muted, TextAnchor.LowerLeft);

            // Below the tooltip, as wide as it.
            RectTransform resetRt = Rect("Reset", panel,
                                         new Vector2(685f, -400f), new Vector2(TipW, 40f));
            resetBg = resetRt.gameObject.AddComponent<Image>();
            Button resetBtn = resetRt.gameObject.AddComponent<Button>();
            resetBtn.onClick.AddListener(ResetClicked);
            resetLabel = Label(resetRt, "Text", Vector2.zero, new Vector2(TipW, 40f),
                               font, FontSize(16), Cream, TextAnchor.MiddleCenter);

            RectTransform tip = Rect("Tooltip", panel, new Vector2(685f, 30f), new Vector2(TipW, TipH));
            Image tipBg = tip.gameObject.AddComponent<Image>();
            tipBg.color = new Color(0.09f, 0.085f, 0.11f, 0.95f);
            tipBg.raycastTarget = false;
            tipName = Label(tip, "TipName", new Vector2(-170f, 310f), new Vector2(340f, 40f),
                            font, FontSize(24), Amber, TextAnchor.UpperLeft);
            tipBody = Label(tip, "TipBody", new Vector2(-170f, 262f), new Vector2(340f, 580f),
                            font, FontSize(16), Cream, TextAnchor.UpperLeft);
            // The title and body share the left edge and wrap inside the
            // tooltip, where other labels run past their boxes.
            tipName.horizontalOverflow = HorizontalWrapMode.Wrap;
            tipBody.horizontalOverflow = HorizontalWrapMode.Wrap;

            // Connectors under the nodes so they read as a tree. Drawn first,
            // the nodes are opaque circles that sit on top of the line ends.
            RectTransform linkGroup = Rect("Lines", treeRoot, Vector2.zero, Vector2.zero);
            foreach (NodeDef n in t.Nodes.Where(x => x.Kind != NodeKind.Root))
            {
                // A node with no parent, or with an unknown one, is connected to the root node.
                NodeDef parent = t.Get(n.Parent) ?? t.Get("root");
                var line = new GameObject("Line_" + n.Id, typeof(RectTransform)).AddComponent<Image>();
                line.raycastTarget = false;
                RectTransform rt = line.rectTransform;
                rt.SetParent(linkGroup, false);
                Vector2 a = Pos(parent), b = Pos(n);
                // Left-middle pivot, so the line starts at the parent's centre, grows toward the
                // child, and rotates about that end. For a=(0,0) and b=(100,100), the length is
                // 141.4 and the angle is 45°.
                rt.pivot = new Vector2(0f, 0.5f);
                rt.anchoredPosition = a;
                rt.sizeDelta = new Vector2(Vector2.Distance(a, b), 4f);
                // Laid flat, then spun. A rotated RectTransform with two
                // different anchors computes a wrong delta and collapses.
                rt.localRotation = Quaternion.Euler(0f, 0f,
                    Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg);
                // Kept so that Refresh can recolour each connector by ownership.
                lines.Add((line, parent, n));
            }

            RectTransform nodeGroup = Rect("Nodes", treeRoot, Vector2.zero, Vector2.zero);
            foreach (NodeDef n in t.Nodes)
            {
                views.Add(NodeView.Create(n, nodeGroup, Pos(n), font));
            }
            // Runs last, once the node positions and manyPassives are final.
            FitTree(t);
        }

        // Scale the tree down until every node fits inside the panel, and shift
        // it so the nodes sit in the middle of the panel.
        //
        // The tree renders centred on the panel, so it can be rescaled about
        // the same centre. Extents are worked out from node positions and
        // sizes rather than measured, because measuring would mean laying the
        // panel out before it is shown.
        private static void FitTree(GodTree t)
        {
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            foreach (NodeDef n in t.Nodes)
            {
                float size = SizeOf(n);
                // The half size plus 10 of padding. A 76 passive at 100% gives r = 48, and
                // nameHalf then becomes 75.
                float r = size / 2f + 10f;
                Vector2 p = Pos(n);
                // A node's name extends beyond its circle. Fitting on the
                // circle alone let the nodes fill the panel and push a root's
                // name past it, cut off at the panel edge. The box holds a
                // two-line name that is wider than a circle can allow.
                float nameHalf = Mathf.Max(r, LabelHalfWidth);
                minX = Mathf.Min(minX, p.x - nameHalf);
                maxX = Mathf.Max(maxX, p.x + nameHalf);
                maxY = Mathf.Max(maxY, p.y + r);
                // 42 below the circle leaves room for the name label under the node.
                minY = Mathf.Min(minY, p.y - size / 2f - 42f);
            }
            // Right stops at 475, 20 short of the tooltip's left edge (685 − 380/2 = 495). The
            // upper y bound of 415 stays under the points row, which ends at 452 − 30 = 422.
            const float Left = -875f, Right = 475f, Top = -515f, Bottom = 415f;
            // Only ever shrinks. Bounds 1500 wide in a 1350-wide area give a scale of 0.9, while a
            // smaller tree stays at 1.
            float scale = Mathf.Min(1f, (Right - Left) / (maxX - minX), (Bottom - Top) / (maxY - minY));
            Vector2 boundsCentre = new Vector2((minX + maxX) / 2f, (minY + maxY) / 2f);
            Vector2 panelCentre = new Vector2((Left + Right) / 2f, (Top + Bottom) / 2f);
            treeRoot.localScale = Vector3.one * scale;
            // Scaling about treeRoot's origin also scales the bounds centre, so it is multiplied
            // before being subtracted. Bounds centre (100,0) at scale 0.9 against panel centre
            // (-200,-50) gives (-290,-50).
            treeRoot.anchoredPosition = panelCentre - boundsCentre * scale;
        }

        // Fit the panel to the game window, then apply the user's own scale on
        // top.
        private static void FitPanelToScreen()
        {
            if (panelRt == null)
            {
                return;
            }
            Rect r = ((RectTransform)root.transform).rect;
            float fit = 1f;
            // A rect that has not been laid out yet can be zero-sized. The fit then stays at 1
            // rather than becoming zero or negative.
            if (r.width > 1f && r.height > 1f)
            {
                // 10px of screen either side.
                fit = Mathf.Min(1f, (r.width - 20f) / PanelW, (r.height - 20f) / PanelH);
            }
            // WindowScale is applied after the clamp to 1, so values above 1 enlarge the panel
            // beyond the fitted size.
            panelRt.localScale = Vector3.one * fit * Plugin.WindowScale.Value;
        }

        // The demigod's aspect showing through behind the tree.
        private static void Backsplash(RectTransform panel, Image bg, GodTree t)
        {
            GodData god = GodData.For(t.God);
            // Set before anything else reads aspect: the title colour, the connector colour and
            // the decorations below.
            aspect = god != null ? god.Color : Amber;
            // Backdrop runs from 0 to 2. The tint weight is 0.35·d, so it reaches 0.7 at the
            // maximum and 0 when the backdrop is off.
            float d = Backdrop;
            // The panel colour tinted with the aspect.
            bg.color = Color.Lerp(new Color(0.05f, 0.05f, 0.07f, 0.97f),
                                  new Color(aspect.r * 0.25f, aspect.g * 0.25f, aspect.b * 0.25f, 0.97f),
                                  Mathf.Clamp01(0.35f * d));
            // With no backdrop strength, none of the decorations are created at all, not even at
            // zero alpha.
            if (d <= 0f)
            {
                return;
            }

            Vector2 centre = Vector2.zero;

            // The god's background painting, translucent.
            Texture2D bgTex = Icons.Background(t.God);
            if (bgTex != null)
            {
                RectTransform rt = Rect("CustomBackground", panel, Vector2.zero,
                                        new Vector2(PanelW, PanelH));
                RawImage img = rt.gameObject.AddComponent<RawImage>();
                img.texture = bgTex;
                img.color = new Color(1f, 1f, 1f, Mathf.Clamp01(0.22f * d));
                img.raycastTarget = false;
            }

            // Painted once and showing through the backsplash, rather than a
            // glow behind every ring.
            RectTransform glow = Rect("AspectGlow", treeRoot, centre,
                                      new Vector2(t.RingTip * 2.3f, t.RingTip * 2.3f * YScale));
            RawImage haze = glow.gameObject.AddComponent<RawImage>();
            haze.texture = Icons.RadialGlow;
            haze.color = new Color(aspect.r, aspect.g, aspect.b, Mathf.Clamp01(0.38f * d));
            haze.raycastTarget = false;

            // The three rings of the skill tree, squashed into the same ellipse
            // as the nodes.
            foreach (float r in Plugin.ShowRings.Value ? new float[] { t.RingPassive, t.RingUpgrade, t.RingTip } : new float[0])
            {
                RectTransform ring = Rect("AspectRing", treeRoot, centre,
                                          new Vector2(r * 2f, r * 2f * YScale));
                RawImage img = ring.gameObject.AddComponent<RawImage>();
                img.texture = Icons.ThinRing;
                img.color = new Color(aspect.r, aspect.g, aspect.b, Mathf.Clamp01(0.13f * d));
                // Decorative; it was catching clicks on the connectors drawn
                // over it and swallowing the tooltip.
                img.raycastTarget = false;
            }

            // The demigod's portrait in the middle of the tree, masked to a
            // circle.
            Texture2D portrait = Plugin.ShowPortrait.Value ? Icons.Get("god:" + t.God, t.God) : null;
            if (portrait != null)
            {
                RectTransform figure = Rect("AspectPortrait", treeRoot, centre,
                                            new Vector2(t.RingUpgrade * 1.55f, t.RingUpgrade * 1.55f));
                Image frame = figure.gameObject.AddComponent<Image>();
                frame.sprite = Icons.Circle;
                frame.raycastTarget = false;
                // The circle sprite only shapes the mask and is itself hidden, so the portrait
                // shows through it as a disc.
                figure.gameObject.AddComponent<Mask>().showMaskGraphic = false;
                RectTransform art = Rect("Art", figure, Vector2.zero, figure.sizeDelta);
                RawImage img = art.gameObject.AddComponent<RawImage>();
                img.texture = portrait;
                img.color = new Color(1f, 1f, 1f, Mathf.Clamp01(0.09f * d));
                img.raycastTarget = false;
            }
        }

        // Ellipse, not circle: the window is far wider than it is tall, and a
        // circular tree left the middle large and empty with the outer passive
        // ring fitted to the horizontal. YScale squashes every ring together so
        // the whole tree uses the window.
        private static Vector2 Pos(NodeDef n)
        {
            // Ring 0 sits at the centre whatever its angle or radius.
            if (n.Ring == 0)
            {
                return Vector2.zero;
            }
            float a = n.Angle * Mathf.Deg2Rad;
            // Y is negated, so angles increase clockwise on screen. Angle 90 at radius 300 lands
            // at (0, -255).
            return new Vector2(Mathf.Cos(a) * n.Radius, -Mathf.Sin(a) * n.Radius * YScale);
        }

        internal static RectTransform Rect(string name, Transform parent, Vector2 pos, Vector2 size)
        {
            RectTransform rt = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            rt.SetParent(parent, false);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        internal static Text Label(Transform parent, string name, Vector2 pos, Vector2 size,
                                   Font font, int fontSize, Color color, TextAnchor anchor)
        {
            RectTransform rt = Rect(name, parent, pos, size);
            // For the two left anchors, the pivot moves to the matching corner, so pos names that
            // corner of the text rather than its centre.
            if (anchor == TextAnchor.UpperLeft || anchor == TextAnchor.LowerLeft)
            {
                rt.pivot = new Vector2(0f, anchor == TextAnchor.UpperLeft ? 1f : 0f);
                rt.anchoredPosition = pos;
            }
            Text text = rt.gameObject.AddComponent<Text>();
            text.font = font;
            text.fontSize = fontSize;
            text.color = color;
            text.alignment = anchor;
            text.supportRichText = true;
            text.raycastTarget = false;
            // Labels overflow by default. The tooltip labels switch to wrapping after creation.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            Shadow sh = rt.gameObject.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.8f);
            return text;
        }

        // --- state display ---------------------------------------------

        public static void Refresh()
        {
            if (tree == null || root == null)
            {
                return;
            }
            // Picking a different demigod with this window open must not show
            // one god's tree with another god's hammer in the corner.
            if (!string.Equals(Nd.LocalGod(), tree.God, StringComparison.OrdinalIgnoreCase))
            {
                Close();
                return;
            }
            int earned = Progress.Earned();
            int spent = Progress.Spent(tree.God);
            // Can go negative when spent exceeds earned. Earned 5 and spent 7 show 0 available and
            // "2 over budget".
            int freePoints = earned - spent;
            float level = Nd.DemigodSkillLevel(Player.m_localPlayer);
            // With no GodData for the god, the aspect name is null and the concatenation leaves it
            // blank.
            title.text = "Demigod Tree — " + tree.God + "   <size=20><color=#" +
                         ColorUtility.ToHtmlStringRGB(aspect) + ">" + GodData.For(tree.God)?.Aspect + "</color></size>";
            string over = freePoints < 0 ? $"   <color=#E05050>({-freePoints} over budget: refund some ranks)</color>" : "";

            string source = PovHalls.TreeFromHalls
                ? $"Halls cleared {PovHalls.Clears()}"
                : $"Demigod skill {Mathf.FloorToInt(level)}   •   next point at level {Progress.NextPointLevel()}";
            string ascendancyNow = "";
            if (PovHalls.AnyAscendancy)
            {
                int earnedAscendancy = Progress.EarnedAscendancy();
                int spentAscendancy = Progress.SpentAscendancy(tree.God);
                int freeAscendancy = earnedAscendancy - spentAscendancy;
                ascendancyNow = $"   •   Ascendancy: <color=#B58CFF>{Mathf.Max(freeAscendancy, 0)}</color> ({spentAscendancy}/{earnedAscendancy})"
                                + (freeAscendancy < 0 ? $" <color=#E05050>({-freeAscendancy} over)</color>" : "");
                if (!PovHalls.TreeFromHalls)
                {
                    source += $"   •   Halls cleared {PovHalls.Clears()}";
                }
            }
            points.text = $"Points: <color=#F0AA3C>{Mathf.Max(freePoints, 0)}</color> available   " +
                          $"({spent} spent / {earned} earned){ascendancyNow}   •   {source}{over}";

            foreach (NodeView v in views)
            {
                v.Refresh(tree);
            }
            // Connectors light up once both ends are owned.
            foreach ((Image line, NodeDef parent, NodeDef node) in lines)
            {
                // A starting ability that cannot be bought counts as owned, so its connector is
                // lit from the start.
                bool owned = (node.Kind == NodeKind.Ability && !node.Purchasable)
                             || Progress.RankOf(tree.God, node.Id) > 0;
                line.color = owned ? Color.Lerp(Amber, aspect, 0.6f) : Dim;
                // Only the thickness changes. The length set in Build is kept.
                line.rectTransform.sizeDelta = new Vector2(line.rectTransform.sizeDelta.x, owned ? 4f : 3f);
            }
            RefreshReset();
            if (hovered != null)
            {
                // Re-shown so that the rank and cost text follow the change just made.
                ShowTip(hovered);
            }
        }

        public static void ShowTip(NodeDef n)
        {
            // Remembered even before the window is built, so the next Refresh shows the same node.
            hovered = n;
            if (tipName == null)
            {
                return;
            }
            if (n == null)
            {
                tipName.text = tree?.God ?? "";
                tipBody.text = "Hover a node to see what it does.\n\n" +
                               "<color=#F0AA3C>Passives</color> (left) start locked and are earned rank by rank.\n\n" +
                               "<color=#F0AA3C>Abilities</color> (right) are earned too. Only the unarmed special attack is " +
                               "ready from the start. Each unlocked ability opens an upgrade and a keystone of its own.\n\n" +
                               "Infusion and crafting work exactly as in Norse Demigods.";
                return;
            }
            int rank = Progress.RankOf(tree.God, n.Id);
            tipName.text = n.Name;
            StringBuilder sb = new StringBuilder();
            string kind = n.Kind == NodeKind.Root ? "Demigod" :
                          n.Kind == NodeKind.Passive ? "Passive" :
                          n.Kind == NodeKind.Ability ? "Ability" :
                          n.Kind == NodeKind.Upgrade ? "Ability upgrade" :
                          n.Kind == NodeKind.Harvest ? "Resource node" : "Keystone";
            sb.Append("<color=#A69A85>" + kind + "</color>");
            if (!string.IsNullOrEmpty(n.Summary))
            {
                sb.Append("<color=#A69A85>  •  " + n.Summary + "</color>");
            }
            sb.Append("\n\n");

            if (n.Kind == NodeKind.Root)
            {
                sb.Append($"Every demigod starts with <color=#F0AA3C>+{Plugin.BaseEitr.Value:0} base eitr</color>. Everything else is earned here.\n\n");
                // Counts the ranks across the whole tree that are paid in ascendancy. They are
                // taken out of the tree point total shown below.
                int ascendancyRanks = PovHalls.AnyAscendancy ? tree.Nodes.Sum(x => Progress.AscendancyCost(x)) : 0;
                if (PovHalls.TreeFromHalls)
                {
                    sb.Append($"Points come only from the Halls of Oaths: {Plugin.TreePointsPerClear.Value} per floor or hall map claimed at the altar.\n");
                }
                else
                {
                    // Max(1, …) avoids division by zero. With 5 levels per point and 2 bonus
                    // points, the cap reads 22.
                    sb.Append($"Points come from your demigod skill: 1 every {Plugin.LevelsPerPoint.Value} levels (up to {Mathf.FloorToInt(100f / Mathf.Max(1, Plugin.LevelsPerPoint.Value)) + Plugin.BonusPoints.Value}).\n");
                }
                if (ascendancyRanks > 0)
                {
                    var paid = new List<string>();
                    if (Plugin.AbilitiesNeedAscendancy.Value) paid.Add("ability unlocks");
                    if (Plugin.UpgradesNeedAscendancy.Value) paid.Add(Plugin.UpgradeAscendancyFromRank.Value <= 1 ? "upgrades" : $"upgrade ranks {Plugin.UpgradeAscendancyFromRank.Value}+");
                    if (Plugin.KeystonesNeedAscendancy.Value) paid.Add("keystones");
                    if (Plugin.ResourceNodesNeedAscendancy.Value) paid.Add(Plugin.ResourceAscendancyFromRank.Value <= 1 ? "resource nodes" : $"resource node ranks {Plugin.ResourceAscendancyFromRank.Value}+");
                    if (Plugin.PassivesNeedAscendancy.Value) paid.Add(Plugin.PassiveAscendancyFromRank.Value <= 1 ? "passives" : $"passive ranks {Plugin.PassiveAscendancyFromRank.Value}+");
                    sb.Append($"<color=#B58CFF>Demigod ascendancy points</color> pay for {string.Join(", ", paid)}: {Plugin.AscendancyPointsPerClear.Value} per Halls " +
                              "floor or hall map. They are separate from Path of Valheiman's own ascension points.\n");
                }
                sb.Append($"\nThis tree holds {tree.MaxPoints - ascendancyRanks} points" + (ascendancyRanks > 0 ? $" and {ascendancyRanks} ascendancy points" : "") + ", so choose.");
            }
            else if (n.Kind == NodeKind.Ability && !n.Purchasable)
            {
                sb.Append("Your starting ability: usable right away.\nSpend points in the two nodes beyond it to power it up.");
            }
            else
            {
                sb.Append($"Rank {rank}/{n.MaxRank}\n\n");
                if (rank > 0)
                {
                    sb.Append("<color=#F0AA3C>Now:</color> " + n.RankText?.Invoke(rank) + "\n\n");
                }
                if (rank < n.MaxRank)
                {
                    sb.Append("<color=#F0AA3C>" + (rank == 0 ? "Rank 1" : "Next rank") + ":</color> " + n.RankText?.Invoke(rank + 1) + "\n\n");
                }
                if (rank < n.MaxRank)
                {
                    if (Progress.RankCostsAscendancy(n, rank + 1))
                    {
                        sb.Append("<color=#B58CFF>Cost: 1 demigod ascendancy point (earned in the Halls of Oaths).</color>\n\n");
                    }
                    else if (PovHalls.AnyAscendancy)
                    {
                        sb.Append("<color=#A69A85>Cost: 1 tree point.</color>\n\n");
                    }
                }
                string why;
                // A reason is shown only while a rank can still be added. A maxed node shows none.
                if (!Progress.CanRankUp(tree, n, out why) && rank < n.MaxRank)
                {
                    sb.Append("<color=#E05050>" + why + "</color>\n");
                }
                if ((n.Kind == NodeKind.Passive || n.Kind == NodeKind.Ability) && rank == 0)
                {
                    sb.Append("<color=#A69A85>Locked until you put a point here.</color>\n");
                }
            }
            tipBody.text = sb.ToString();
        }

        // Click-twice confirmation: the first click arms it for a few seconds,
        // and only a second click on the same thing within that time goes
        // through.
        private static bool Confirmed(string id)
        {
            // Only one item can be pending at a time. Arming a different id replaces it, so the
            // first item needs two fresh clicks again.
            if (pendingId == id && Time.unscaledTime <= pendingUntil)
            {
                pendingId = null;
                return true;
            }
            pendingId = id;
            // Unscaled time, so a paused or slowed game does not stretch the window. A first click
            // at 10 s can be confirmed until 14 s.
            pendingUntil = Time.unscaledTime + ConfirmSeconds;
            return false;
        }

        public static void Click(NodeDef n, bool right)
        {
            string why;
            // Only a left click that would actually succeed and whose next rank costs ascendancy
            // is held back. A click that would fail gives its reason at once instead of arming.
            if (!right && Plugin.ConfirmAscendancySpend.Value
                && Progress.RankCostsAscendancy(n, Progress.RankOf(tree.God, n.Id) + 1)
                && Progress.CanRankUp(tree, n, out why)
                && !Confirmed("node:" + n.Id))
            {
                Nd.Message("Click " + n.Name + " again to spend a demigod ascendancy point.");
                return;
            }
            if (right)
            {
                if (!Progress.RankDown(tree, n, out why) && !string.IsNullOrEmpty(why))
                {
                    Nd.Message(why);
                }
            }
            else if (!Progress.RankUp(tree, n, out why) && !string.IsNullOrEmpty(why))
            {
                Nd.Message(why);
            }
            // Runs even after a failed click so that the tooltip and the connectors stay in step
            // with saved progress.
            Refresh();
        }

        private static void ResetClicked()
        {
            if (tree == null)
            {
                return;
            }
            string why;
            // Checked before arming, so a greyed-out button reports its reason instead of waiting
            // for a second click.
            if (!Progress.CanReset(tree, out why))
            {
                Nd.Message(why);
                return;
            }
            // A reset cannot be undone, so the button asks again.
            if (!Confirmed("reset"))
            {
                // Refreshed at once so the button switches to its "click again" label and colour
                // straight away.
                Refresh();
                return;
            }
            if (Progress.Reset(tree, out why))
            {
                Nd.Message(tree.God + "'s tree was reset. Your points are back.");
            }
            else if (!string.IsNullOrEmpty(why))
            {
                Nd.Message(why);
            }
            Refresh();
        }

        private static void RefreshReset()
        {
            if (resetLabel == null)
            {
                return;
            }
            RefundMode mode = Plugin.Refunds.Value;
            bool enabled = Progress.CanReset(tree, out string why);
            // The Ticker refreshes every half second, so the label reverts within about half a
            // second after the confirmation expires.
            bool confirming = pendingId == "reset" && Time.unscaledTime <= pendingUntil;
            // Hides the whole button, label included.
            resetBg.gameObject.SetActive(mode != RefundMode.Off);
            resetLabel.text = confirming ? "Click again to reset the whole tree"
                            : mode == RefundMode.RespecItem
                                ? $"Reset tree  (Rune of Unmaking: {RespecItem.Count()})"
                                : "Reset tree";
            resetBg.color = confirming ? new Color(0.55f, 0.2f, 0.16f, 0.95f)
                          : enabled ? new Color(0.30f, 0.20f, 0.10f, 0.95f)
                          : new Color(0.14f, 0.13f, 0.13f, 0.9f);
            resetLabel.color = enabled ? Cream : Muted;
            // The full reason appears when you click while it is greyed out;
            // inlining it here squashed the reset label against the tooltip.
            string rightClick = mode == RefundMode.Free ? "Right-click: refund a rank\n" : "";
            hint.text = $"Left-click: add a rank\n{rightClick}{Plugin.ToggleKey.Value} or Esc: close";
        }

        private static readonly List<NodeView> views = new List<NodeView>();
        private static readonly List<(Image img, NodeDef parent, NodeDef child)> lines = new List<(Image, NodeDef, NodeDef)>();
        private static int closedFrame = -1;

        // Passive and pad sizes, scaled by the Tree node size setting.
        internal static float SizeOf(NodeDef n)
        {
            float passive = manyPassives ? 68f : 76f;
            float baseSize = n.Kind == NodeKind.Root ? 150f :
                             n.Kind == NodeKind.Ability ? 80f :
                             n.Kind == NodeKind.Passive ? passive : 54f;
            // NodeSize is a percentage clamped to 70–140. An ability at 120 becomes 96.
            return baseSize * Mathf.Clamp(Plugin.NodeSize.Value, 70f, 140f) / 100f;
        }

        private static int FontSize(int size)
        {
            // TextSize is clamped to 80–140. A 16 at 140 rounds 22.4 down to 22.
            return Mathf.RoundToInt(size * Mathf.Clamp(Plugin.TextSize.Value, 80f, 140f) / 100f);
        }

        private static float Backdrop
        {
            get { return Mathf.Clamp(Plugin.BackdropStrength.Value, 0f, 200f) / 100f; }
        }

        private const float PanelW = 1800f, PanelH = 1080f;
        private const float TipW = 380f, TipH = 660f;

        // Ellipse, not circle; see Pos.
        private const float YScale = TreeDefs.YSquash;

        private static GameObject root;
        private static RectTransform panelRt;
        private static RectTransform treeRoot;
        // Text widths can vary around a two-line name, especially after UI
        // scaling. Keep this clearance generous so a wrapped root name cannot
        // cross the visible panel edge.
        private const float LabelHalfWidth = 75f;
        private static Text title, points, tipName, tipBody, hint, resetLabel;
        private static Image resetBg;
        private static GodTree tree;
        private static bool manyPassives;
        private static NodeDef hovered;
        private const float ConfirmSeconds = 4f;
        private static string pendingId;
        private static float pendingUntil;
        private static readonly Color Amber = new Color(0.94f, 0.67f, 0.24f);
        private static readonly Color Dim = new Color(0.28f, 0.25f, 0.22f);
        private static readonly Color Cream = new Color(0.92f, 0.86f, 0.75f);
        private static readonly Color Muted = new Color(0.65f, 0.6f, 0.52f);
        private static Color aspect = Amber;

        private sealed class Ticker : MonoBehaviour
        {
            private float t;
            private void Update()
            {
                t -= Time.unscaledDeltaTime;
                if (t > 0f)
                {
                    return;
                }
                t = 0.5f;
                Refresh();
            }
        }
    }
}
