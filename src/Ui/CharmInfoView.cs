using System;
using System.Globalization;
using HarmonyLib;
using CharmCore.Api;
using CharmCore.Domain;
using CharmCore.Net;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace CharmCore.Ui
{
    /// Says which charm this is, and what it does, while you carry its valuable: the
    /// on-screen text the game draws for an item, pointed at the charm instead.
    internal sealed class CharmInfoView : MonoBehaviour
    {
        /// <summary>
        /// 0.5 s gives the twice-a-second refresh of the composed text.
        /// </summary>
        private const float RefreshSeconds = 0.5f;

        private PhysGrabObject held;
        private Charm charm;
        private float refreshAt;
        private string text = string.Empty;

        private void Update()
        {
            PhysGrabber hand = PhysGrabber.instance;
            // Any of these clears the remembered object. Dropping and regrabbing the same valuable
            // then counts as a new grab and looks up its charm again.
            if (hand == null || !hand.grabbed || hand.grabbedPhysGrabObject == null || ItemInfoUI.instance == null
                || !ConfigurationController.ShowDescriptions)
            {
                Forget();
                return;
            }

            PhysGrabObject grabbed = hand.grabbedPhysGrabObject;
            if (grabbed != held)
            {
                // A valuable that is not a charm is the same as nothing being held at all, so
                // this stops looking at it rather than being left believing in whatever
                // charm it was before.
                held = grabbed;
                ValuableObject valuable = grabbed.GetComponent<ValuableObject>();
                // Anything that is not a valuable ends with no charm, so nothing is drawn for it.
                charm = valuable != null ? CharmsApi.CharmOf(valuable) : null;
                text = String.Empty;
                // Zero forces the text to be composed on this very frame.
                refreshAt = 0f;
            }

            if (charm == null)
            {
                return;
            }

            // The text is worked out twice a second, not every frame.
            if (Time.unscaledTime >= refreshAt)
            {
                refreshAt = Time.unscaledTime + RefreshSeconds;
                // When the core is off for the room, or this charm is disabled, the text is empty
                // and nothing is drawn.
                text = ConfigurationController.CoreEnabled && charm.IsEnabled
                    ? InfoText.Compose(charm.DisplayName,
                        SemiFunc.InputDisplayReplaceTags(charm.SafeDescription() ?? String.Empty, "<u><b>", "</b></u>"))
                    : String.Empty;
            }

            if (text.Length > 0)
            {
                // Sent every frame rather than only when the text is recomposed. An empty text
                // sends nothing, which leaves the game's own item text alone.
                ItemInfoUI.instance.ItemInfoText(null, text, false);
            }
        }

        private void Forget()
        {
            held = null;
            charm = null;
            text = String.Empty;
        }
    }

    /// Paints a dark veil over a charm that is in cooldown or still charging, and shows how
    /// long the cooldown has left, or how full the charge is, in a label on the slot.
    ///
    /// The veil is a plain image over the slot's icon, in the same place, filled vertically,
    /// so the charm reads as present but not yet ready. It only shows while there is a
    /// cooldown or charge to report; otherwise it is switched off.
    ///
    /// The label and the slot's own value text share the slot between them. The value text
    /// is laid out again for that and put back the moment the charm is no longer shown: the
    /// slot is the game's and is used for everything.
    ///
    /// This component lives on the spot rather than on anything the tracker creates, so it is
    /// the one that decides when to paint. The tracker only reports a number.
    internal sealed class CharmSlotView : MonoBehaviour
    {
        /// <summary>
        /// One 1×1 white sprite serves every slot's veil and is created once.
        /// </summary>
        private static Sprite whiteSprite;

        private InventorySpot spot;
        private Image veil;
        private TextMeshProUGUI label;
        /// <summary>
        /// Reused on every call to GetWorldCorners so that each frame allocates nothing.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        private bool layoutDone;
        /// <summary>
        /// The clamped screen rectangle from the last layout. While it stays the same, the layout
        /// is skipped.
        /// </summary>
        private float lastLeft;
        private float lastRight;
        private float lastTop;
        private float lastBottom;
        /// <summary>
        /// The last text written to the label. It is only rewritten when the text changes.
        /// </summary>
        private string lastLabelText = string.Empty;
        private bool shown;
        private TextMeshProUGUI valueLabel;
        /// <summary>
        /// Taken once, before the value text is first moved, so RestoreValueLabel can put it back
        /// exactly.
        /// </summary>
        private LabelState valueOriginal;
        private bool valueLaidOut;

        private struct LabelState
        {
            internal Vector2 AnchorMin;
            internal Vector2 AnchorMax;
            internal Vector2 Pivot;
            internal Vector2 SizeDelta;
            internal Vector2 AnchoredPosition;
            internal float FontSize;
            internal bool AutoSizing;
            internal float FontSizeMin;
            internal float FontSizeMax;
        }

        /// <summary>
        /// UpdateUI calls this over and over; a spot still never gets more than one view.
        /// </summary>
        internal static CharmSlotView GetOrAdd(InventorySpot spot)
        {
            CharmSlotView view = spot.GetComponent<CharmSlotView>();
            if (view == null)
            {
                view = spot.gameObject.AddComponent<CharmSlotView>();
            }

            return view;
        }

        private void Awake()
        {
            spot = GetComponent<InventorySpot>();
        }

        private void Update()
        {
            float remaining = 0f;
            float total = 0f;
            // A cooldown takes priority: when TryGetCooldown succeeds, the charge is never asked
            // for and stays 1.
            float charge = 1f;

            if (spot == null || (!CharmTracker.TryGetCooldown(spot.inventorySpotIndex, out remaining, out total)
                && !CharmTracker.TryGetCharge(spot.inventorySpotIndex, out charge)))
            {
                SetVisible(false);
                // With nothing to report, the game's value text gets its own layout back.
                RestoreValueLabel();
                return;
            }

            if (!EnsureWidgets())
            {
                // A slot without an icon or empty-slot text gets no widgets. This is tried again
                // on the next frame.
                return;
            }

            // For example, a charge of 0.4 fills 0.6 of the veil and reads "40%".
            bool forCharge = remaining <= 0f && charge < 1f;
            veil.fillAmount = forCharge ? 1f - charge : WearMath.CooldownFraction(remaining, total);

            // A charging charm shows how full it is, not a countdown that means nothing on it.
            string labelText = forCharge
                ? Mathf.FloorToInt(charge * 100f).ToString(CultureInfo.InvariantCulture) + "%"
                : remaining >= 10f ? Mathf.CeilToInt(remaining).ToString(CultureInfo.InvariantCulture)
                : remaining.ToString("0.0", CultureInfo.InvariantCulture);
            if (labelText != lastLabelText)
            {
                lastLabelText = labelText;
                label.text = labelText;
            }

            SetVisible(true);
            LayoutTexts();
        }

        /// The slot's own value text, a sibling of its empty-slot text.
        private TextMeshProUGUI FindValueLabel()
        {
            // Found by the child name "PocketValue". If the slot is built differently, this
            // returns null and the value text is left alone.
            Transform owner = spot.noItem != null ? spot.noItem.transform.parent : null;
            Transform child = owner != null ? owner.Find("PocketValue") : null;
            return child != null ? child.GetComponent<TextMeshProUGUI>() : null;
        }

        /// Splits the slot's rectangle between the two labels and puts each one in its
        /// own part.
        ///
        /// The arithmetic lives in <see cref="SlotLayout"/>. Everything here is what
        /// actually changes the screen.
        private void LayoutTexts()
        {
            RectTransform rect = GetComponent<RectTransform>();
            Canvas canvas = GetComponentInParent<Canvas>();
            if (rect == null || label == null)
            {
                return;
            }

            // An overlay canvas needs a null camera for the screen conversions. Other render modes
            // use the canvas's camera.
            Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera : null;
            rect.GetWorldCorners(corners);
            // GetWorldCorners gives bottom-left at index 0 and top-right at index 2.
            Vector2 min = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
            Vector2 max = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
            float w = cam != null ? cam.pixelWidth : Screen.width;
            float h = cam != null ? cam.pixelHeight : Screen.height;

            // Clamped to the screen, so a slot that is partly off screen is split only over the
            // part that can be seen.
            float left = Mathf.Max(min.x, 0f);
            float right = Mathf.Min(max.x, w);
            float top = Mathf.Min(max.y, h);
            float bottom = Mathf.Max(min.y, 0f);

            // This runs every frame, and the layout below is not free: it rebuilds a glyph mesh
            // and scales it down from its maximum. None of those change while the slot holds still.
            if (layoutDone && valueLaidOut
                && Mathf.Approximately(left, lastLeft) && Mathf.Approximately(right, lastRight)
                && Mathf.Approximately(top, lastTop) && Mathf.Approximately(bottom, lastBottom))
            {
                return;
            }

            LabelBox seconds;
            LabelBox valueBox;
            SlotLayout.Split(left, right, top, bottom, out seconds, out valueBox);
            if (seconds.Width <= 0f)
            {
                return;
            }

            Place(label, seconds, cam);

            TextMeshProUGUI value = FindValueLabel();
            // Without a value text, layoutDone is never set, so the whole layout is tried again
            // every frame.
            if (value == null)
            {
                return;
            }

            // Captured only on the first layout. A later capture would record the already moved
            // state and make it the state to restore.
            if (!valueLaidOut)
            {
                valueLabel = value;
                valueOriginal = Capture(value);
                valueLaidOut = true;
            }

            Place(value, valueBox, cam);

            lastLeft = left;
            lastRight = right;
            lastTop = top;
            lastBottom = bottom;
            layoutDone = true;
        }

        private static void Place(TextMeshProUGUI text, LabelBox box, Camera camera)
        {
            RectTransform rect = text.rectTransform;
            // Anchors and pivot are centred so that the position set below is the centre of the
            // box.
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);

            Vector3 scale = rect.lossyScale;
            // Guards against dividing by a zero scale.
            float sx = scale.x > 0.0001f ? scale.x : 1f;
            float sy = scale.y > 0.0001f ? scale.y : 1f;
            // Screen pixels divided by the lossy scale give local size. An 80 px box at scale 2
            // gives 40.
            rect.sizeDelta = new Vector2(box.Width / sx, box.Height / sy);

            if (rect.parent is RectTransform parentRect)
            {
                Vector3 world;
                // When the point cannot be mapped onto the parent's plane, the label keeps its old
                // position.
                if (RectTransformUtility.ScreenPointToWorldPointInRectangle(parentRect,
                    new Vector2(box.CenterX, box.CenterY), camera, out world))
                {
                    rect.position = world;
                }
            }

            text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.enableAutoSizing = true;
            text.fontSizeMin = 1f;
            // Kept at 2 or more, so the maximum never drops below fontSizeMin.
            text.fontSizeMax = Mathf.Max(box.Height / sy, 2f);
        }

        private static LabelState Capture(TextMeshProUGUI text)
        {
            RectTransform rect = text.rectTransform;
            return new LabelState
            {
                AnchorMin = rect.anchorMin,
                AnchorMax = rect.anchorMax,
                Pivot = rect.pivot,
                SizeDelta = rect.sizeDelta,
                AnchoredPosition = rect.anchoredPosition,
                FontSize = text.fontSize,
                AutoSizing = text.enableAutoSizing,
                FontSizeMin = text.fontSizeMin,
                FontSizeMax = text.fontSizeMax
            };
        }

        private void RestoreValueLabel()
        {
            if (!valueLaidOut)
            {
                return;
            }

            // Clearing these forces a full layout and a fresh label text the next time the charm
            // is shown.
            valueLaidOut = false;
            layoutDone = false;
            lastLabelText = string.Empty;

            TextMeshProUGUI value = valueLabel;
            valueLabel = null;
            // The value text may have been destroyed along with the slot's contents. Then there is
            // nothing to restore.
            if (value == null)
            {
                return;
            }

            RectTransform rect = value.rectTransform;
            rect.anchorMin = valueOriginal.AnchorMin;
            rect.anchorMax = valueOriginal.AnchorMax;
            rect.pivot = valueOriginal.Pivot;
            rect.sizeDelta = valueOriginal.SizeDelta;
            rect.anchoredPosition = valueOriginal.AnchoredPosition;
            value.enableAutoSizing = valueOriginal.AutoSizing;
            value.fontSizeMin = valueOriginal.FontSizeMin;
            value.fontSizeMax = valueOriginal.FontSizeMax;
            value.fontSize = valueOriginal.FontSize;
        }

        private void SetVisible(bool visible)
        {
            // The enabled flags are only touched when visibility actually changes, not every
            // frame.
            if (visible == shown)
            {
                return;
            }

            shown = visible;
            if (veil != null)
            {
                veil.enabled = visible;
            }

            if (label != null)
            {
                label.enabled = visible;
            }
        }

        private bool EnsureWidgets()
        {
            if (veil != null && label != null)
            {
                return true;
            }

            Image icon = spot.inventoryIcon;
            TextMeshProUGUI countTemplate = spot.noItem;
            if (icon == null || countTemplate == null)
            {
                return false;
            }

            RectTransform iconRect = icon.rectTransform;

            // The veil sits where the icon is, drawn above it.
            GameObject veilObject = new GameObject("CharmCooldown",
                typeof(RectTransform), typeof(Image));
            RectTransform veilRect = veilObject.GetComponent<RectTransform>();
            veilRect.SetParent(iconRect.parent, false);
            veilRect.anchorMin = iconRect.anchorMin;
            veilRect.anchorMax = iconRect.anchorMax;
            veilRect.pivot = iconRect.pivot;
            veilRect.anchoredPosition = iconRect.anchoredPosition;
            veilRect.sizeDelta = iconRect.sizeDelta;
            veilRect.localScale = iconRect.localScale;
            veilRect.SetSiblingIndex(iconRect.GetSiblingIndex() + 1);

            veil = veilObject.GetComponent<Image>();
            veil.sprite = WhiteSprite();
            veil.type = Image.Type.Filled;
            veil.fillMethod = Image.FillMethod.Vertical;
            // Fills down from the top: a fill of 0.6 darkens the top 60% of the icon.
            veil.fillOrigin = (int)Image.OriginVertical.Top;
            // Black at 65% opacity leaves the icon faintly visible beneath.
            veil.color = new Color(0f, 0f, 0f, 0.65f);
            // Clicks pass through the veil to the slot underneath.
            veil.raycastTarget = false;

            // One label per slot: a copy of the game's own text instead of a font of our own.
            label = UnityEngine.Object.Instantiate(countTemplate, iconRect.parent);
            label.name = "CharmCooldownSeconds";
            label.alignment = TextAlignmentOptions.Center;
            label.enableAutoSizing = true;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;

            label.color = Color.white;
            label.raycastTarget = false;

            // A black outline keeps the white number readable on a light background.
            label.outlineWidth = 0.3f;
            label.outlineColor = new Color32(0, 0, 0, 255);
            return true;
        }

        private static Sprite WhiteSprite()
        {
            if (whiteSprite == null)
            {
                // White, so that the Image's colour alone decides the veil's tint.
                Texture2D tex = new Texture2D(1, 1);
                tex.SetPixel(0, 0, Color.white);
                tex.Apply();
                whiteSprite = Sprite.Create(tex, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
            }

            return whiteSprite;
        }
    }
}
