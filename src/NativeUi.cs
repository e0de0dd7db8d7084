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
    // Copies sprites, images and a font from the game's tutorial panel so custom menus match the
    // native style.
    TutorialManager tutorialManager = UnityEngine.Object.FindFirstObjectByType<TutorialManager>();
    GameObject panel = tutorialManager ? (GameObject)AccessTools.Field(typeof (TutorialManager), "_panel").GetValue((object) tutorialManager) : null;
    if (!(bool) (UnityEngine.Object) panel)
      throw new InvalidOperationException("The native tutorial menu template is not available");
    Image panelImage = panel.GetComponent<Image>();
    if ((bool) (UnityEngine.Object) panelImage)
    {
      this.Frame = panelImage.sprite;
      this.FrameImage = panelImage;
    }
    foreach (Image image in panel.GetComponentsInChildren<Image>(true))
    {
      if (((UnityEngine.Object) image).name == "Panel_Top")
      {
        this.Header = image.sprite;
        this.HeaderImage = image;
      }
      // Only the outline that is a direct child of the panel is taken, not outlines nested in
      // buttons.
      if (((UnityEngine.Object) image).name == "Image_Outline" && ((UnityEngine.Object) ((Component) image).transform.parent == (UnityEngine.Object) panel.transform))
      {
        this.Border = image.sprite;
        this.BorderImage = image;
      }
    }
    foreach (TextMeshProUGUI text in panel.GetComponentsInChildren<TextMeshProUGUI>(true))
    {
      if ((bool) (UnityEngine.Object) ((TMP_Text) text).font)
      {
        this.Font = ((TMP_Text) text).font;
        break;
      }
    }
    foreach (Button button in panel.GetComponentsInChildren<Button>(true))
    {
      string lowerInvariant = ((UnityEngine.Object) button).name.ToLowerInvariant();
      if (lowerInvariant.Contains("close") || lowerInvariant.Contains("cancel"))
      {
        // Keeps the last sprite-bearing image under the first close or cancel button found.
        foreach (Image buttonImage in ((Component) button).GetComponentsInChildren<Image>(true))
        {
          if ((bool) (UnityEngine.Object) buttonImage.sprite)
          {
            this.Close = buttonImage.sprite;
            this.CloseImage = buttonImage;
          }
        }
        if ((bool) (UnityEngine.Object) this.Close)
          break;
      }
    }
    if (!(bool) (UnityEngine.Object) this.Font)
      this.Font = (TMP_FontAsset) TMP_Settings.defaultFontAsset;
    if (!(bool) (UnityEngine.Object) this.Close)
      throw new InvalidOperationException("The native menu close sprite is not available");
  }

  internal void Style(Image destination, Image source, float panelWidth)
  {
    destination.sprite = source.sprite;
    destination.type = source.type;
    // Scales pixels-per-unit by the native frame width over our panel width so borders keep the
    // native thickness when the panel is narrower or wider.
    destination.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier * ((Graphic) this.FrameImage).rectTransform.rect.width / panelWidth;
    destination.preserveAspect = source.preserveAspect;
    destination.useSpriteMesh = source.useSpriteMesh;
    ((Graphic) destination).material = ((Graphic) source).material;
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
