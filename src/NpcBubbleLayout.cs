/*
 * Resizes a game speech bubble so a longer line wraps and the panel grows to fit, while its tail
 * keeps its native height. The constructor reaches the panel, layout group, size fitter and tail
 * image through the bubble's TextFitter, records every setting it will change and measures the
 * tail; Fit applies the wrapped layout; Dispose writes the recorded values back once and
 * relayouts.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Sprites;
using UnityEngine.UI;

namespace BonkTogether
{
    // Temporarily puts the game's bubble into its own wrapping auto-size mode, then restores
    // its original wrapping, layout and fitter settings.
    internal sealed class NpcBubbleLayout : IDisposable
    {
        readonly TMP_Text text;
        readonly TextFitter fitter;
        readonly LayoutElement layout;
        readonly ContentSizeFitter sizing;
        readonly HorizontalLayoutGroup group;
        readonly RectTransform panel, notch;
        readonly bool controlHeight, expandHeight;
        readonly TextWrappingModes wrapping;
        readonly TextOverflowModes overflow;
        readonly ContentSizeFitter.FitMode vertical;
        readonly float width, height, padding, notchBottom, tailSpace;
        readonly Vector2 panelSize, textSize, notchMin, notchMax, notchPosition;
        readonly Vector4 margin;
        bool disposed;

        internal NpcBubbleLayout(TMP_Text label, TextFitter native)
        {
            text = label;
            fitter = native;
            layout = (LayoutElement)AccessTools.Field(typeof(TextFitter), "_layoutElement").GetValue(native);
            panel = layout.transform as RectTransform;
            sizing = panel.GetComponent<ContentSizeFitter>();
            group = panel.GetComponent<HorizontalLayoutGroup>();
            notch = panel.Find("Image_Notch") as RectTransform;
            Image notchImage = notch ? notch.GetComponent<Image>() : null;
            // Bubbles lacking these parts throw here, before any setting is changed.
            if (!sizing || !group || !notchImage || !notchImage.sprite)
                throw new InvalidOperationException("Native NPC bubble layout is unsupported: " + panel.name);

            wrapping = text.textWrappingMode;
            overflow = text.overflowMode;
            vertical = sizing.verticalFit;
            controlHeight = group.childControlHeight;
            expandHeight = group.childForceExpandHeight;
            width = layout.preferredWidth;
            height = layout.preferredHeight;
            panelSize = panel.sizeDelta;
            textSize = text.rectTransform.sizeDelta;
            margin = text.margin;
            notchMin = notch.anchorMin;
            notchMax = notch.anchorMax;
            notchPosition = notch.anchoredPosition;
            Vector4 spritePadding = DataUtility.GetPadding(notchImage.sprite);
            // Height of the tail's pivot above the panel's bottom edge: panel height 100, anchors
            // 0..0.2, pivot 0.5 and anchored y 4 give 4 + 10 = 14.
            notchBottom = notchPosition.y + panel.rect.height * Mathf.Lerp(notchMin.y, notchMax.y, notch.pivot.y);
            // Distance from the pivot up to the sprite's visible top; GetPadding's w is the
            // transparent top padding.
            float tailTop = notch.rect.height * (1f - spritePadding.w / notchImage.sprite.rect.height - notch.pivot.y);
            // How far the visible tail reaches into the panel, at least 0.015, later added to the
            // bottom margin so text clears the tail.
            tailSpace = Mathf.Max(0, notchBottom + tailTop) + 0.015f;
            // Vertical room around one line of text, measured with a single M and kept when the
            // panel grows.
            padding = Mathf.Max(0, panel.rect.height - text.GetPreferredValues("M").y);
        }

        internal void Fit()
        {
            text.textWrappingMode = TextWrappingModes.Normal;
            text.overflowMode = TextOverflowModes.Overflow;
            text.margin = new Vector4(margin.x, margin.y, margin.z, margin.w + tailSpace);
            fitter.Fit();
            // The native fitter has set the preferred width, which the text rect now takes, never
            // below 0.1.
            float measured = Mathf.Max(.1f, layout.preferredWidth);
            text.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, measured);
            // Forcing a mesh update makes preferredHeight reflect the lines wrapped at the new
            // width.
            text.ForceMeshUpdate(true);
            layout.preferredHeight = text.preferredHeight + padding;

            sizing.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            group.childControlHeight = true;
            group.childForceExpandHeight = true;
            LayoutRebuilder.ForceRebuildLayoutImmediate(panel);

            // Preserve the native tail height instead of preserving its stretched scale.
            notch.anchorMin = new Vector2(notchMin.x, 0);
            notch.anchorMax = new Vector2(notchMax.x, 0);
            // notchBottom was measured from the panel's bottom, so the tail's pivot sits where it
            // did before the panel grew.
            notch.anchoredPosition = new Vector2(notchPosition.x, notchBottom);
            text.ForceMeshUpdate(true);
        }

        public void Dispose()
        {
            // Only the first call restores; later calls return at once.
            if (disposed) return;
            disposed = true;
            // A destroyed bubble leaves nothing to restore.
            if (!text || !panel) return;
            text.textWrappingMode = wrapping;
            text.overflowMode = overflow;
            text.margin = margin;
            sizing.verticalFit = vertical;
            group.childControlHeight = controlHeight;
            group.childForceExpandHeight = expandHeight;
            layout.preferredWidth = width;
            layout.preferredHeight = height;
            panel.sizeDelta = panelSize;
            text.rectTransform.sizeDelta = textSize;
            if (notch)
            {
                notch.anchorMin = notchMin;
                notch.anchorMax = notchMax;
                notch.anchoredPosition = notchPosition;
            }
            // The native fitter and a rebuild recompute the bubble size from the restored
            // settings.
            fitter.Fit();
            LayoutRebuilder.ForceRebuildLayoutImmediate(panel);
        }
    }
}
