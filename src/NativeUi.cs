/*
 * Borrows the look of the game's tutorial menu for reuse. It finds the scene's TutorialManager,
 * reads its private _panel object by reflection, and takes sprites, Image components and a font
 * from that panel. The constructor throws when the panel or a close-button sprite is missing;
 * Style then copies a template Image's settings onto another Image.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BonkTogether;

internal sealed class NativeUi
{
  public NativeUi()
  {
    TutorialManager tutorialManager = UnityEngine.Object.FindFirstObjectByType<TutorialManager>();
    GameObject panel = tutorialManager ? (GameObject)AccessTools.Field(typeof(TutorialManager), "_panel").GetValue(tutorialManager) : null;
    if (!panel)
      throw new InvalidOperationException("The native tutorial menu template is not available");
    Image panelImage = panel.GetComponent<Image>();
    if (panelImage)
    {
      this.Frame = panelImage.sprite;
      this.FrameImage = panelImage;
    }
    // Among matches, the last Panel_Top wins, and the outline is taken only when it is a direct
    // child of the panel.
    foreach (Image image in panel.GetComponentsInChildren<Image>(true))
    {
      if (image.name == "Panel_Top")
      {
        this.Header = image.sprite;
        this.HeaderImage = image;
      }
      if (image.name == "Image_Outline" && image.transform.parent == panel.transform)
      {
        this.Border = image.sprite;
        this.BorderImage = image;
      }
    }
    foreach (TextMeshProUGUI text in panel.GetComponentsInChildren<TextMeshProUGUI>(true))
    {
      if (text.font)
      {
        this.Font = text.font;
        break;
      }
    }
    // The first close or cancel button with any sprited image ends the search; within that button
    // the last sprited image is kept.
    foreach (Button button in panel.GetComponentsInChildren<Button>(true))
    {
      string name = button.name.ToLowerInvariant();
      if (name.Contains("close") || name.Contains("cancel"))
      {
        foreach (Image buttonImage in button.GetComponentsInChildren<Image>(true))
        {
          if (buttonImage.sprite)
          {
            this.Close = buttonImage.sprite;
            this.CloseImage = buttonImage;
          }
        }
        if (this.Close)
          break;
      }
    }
    if (!this.Font)
      this.Font = TMP_Settings.defaultFontAsset;
    if (!this.Close)
      throw new InvalidOperationException("The native menu close sprite is not available");
  }

  internal void Style(Image destination, Image source, float panelWidth)
  {
    destination.sprite = source.sprite;
    destination.type = source.type;
    // Scales the multiplier by the template frame's width over the new panel width, so a 600-wide
    // frame copied onto a 300-wide panel doubles it.
    destination.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier * this.FrameImage.rectTransform.rect.width / panelWidth;
    destination.preserveAspect = source.preserveAspect;
    destination.useSpriteMesh = source.useSpriteMesh;
    destination.material = source.material;
  }

  public Sprite Frame;
  public Sprite Close;
  public Sprite Header;
  public Sprite Border;
  internal Image FrameImage;
  internal Image CloseImage;
  internal Image HeaderImage;
  internal Image BorderImage;
  public TMP_FontAsset Font;
}
