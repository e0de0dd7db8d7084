/*
 * Builds and runs a screen-space settings overlay with grip-tape swatches, two switchable pages of
 * toggles and sliders bound to config entries, key-binding buttons, a bottom-left controls hint
 * and a top-centre session counter. The constructor creates every UI object once. After that, the
 * owner calls Tick each frame to fade the hint and counter, capture keys while a binding is
 * pending, and refresh the labels every 0.1 s while open. Opening takes over the game's
 * TaskManager panel slot and UI lock, saving the previous values and cursor state; closing
 * restores them only if the slot is still held. A Harmony prefix hides Escape from the game on
 * frames this class has consumed it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BonkTogether.Core;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BonkTogether
{
    /// <summary>
    /// Owns every object under its canvas, plus the rounded sprite and its texture, and releases
    /// them in Dispose.
    /// </summary>
    internal sealed class BatSettings : IDisposable
    {
        private readonly BonkRoot owner; private readonly GameObject canvasObject, panel, shield;
        private readonly Canvas canvas;
        private readonly CanvasGroup hint; private readonly RectTransform hintRect; private readonly TextMeshProUGUI hintText;
        /// <summary>
        /// Closures that copy config values into their widgets. Refresh runs them in the order they
        /// were added.
        /// </summary>
        private readonly List<Action> refresh = new List<Action>();
        private readonly CanvasGroup counter;
        private readonly RectTransform counterRect;
        private readonly TextMeshProUGUI counterText;
        private readonly TMP_FontAsset font;
        private readonly GameObject batPage, worldPage;
        private Transform controlsParent;
        private readonly Image header;
        private readonly Sprite rounded;
        private readonly Texture2D texture;
        /// <summary>
        /// One button per GripTape value; index i shows Palette[i] and selects (GripTape)i.
        /// </summary>
        private readonly Button[] swatches = new Button[7];
        private readonly TextMeshProUGUI tapeName;
        private readonly Harmony escapePatch;
        /// <summary>
        /// Panel, panel type and close action that TaskManager held before opening, put back on
        /// close.
        /// </summary>
        private TaskManager tasks; private GameObject previousPanel; private ClosePanelType previousType;
        /// <summary>
        /// Built once, so TaskManager can later be checked for holding this exact delegate, both to
        /// detect ownership and to restore the previous one.
        /// </summary>
        private Action previousClose; private readonly Action close;
        private static readonly Color Ink = new Color(0.39f, 0.29f, 0.33f), Muted = new Color(0.46f, 0.43f, 0.44f);
        private static readonly Color Accent = new Color(0.91f, 0.82f, 0.7f), Paper = new Color(0.96f, 0.93f, 0.87f);
        /// <summary>
        /// Indexed by the numeric GripTape value; Refresh and the swatch loop rely on it having one
        /// entry per swatch (seven).
        /// </summary>
        public static readonly Color[] Palette = new[] { new Color(0.46f, 0.32f, 0.2f), new Color(0.89f, 0.84f, 0.72f), new Color(0.22f, 0.23f, 0.25f), new Color(0.8f, 0.24f, 0.2f), new Color(0.25f, 0.43f, 0.75f), new Color(0.33f, 0.58f, 0.36f), new Color(0.58f, 0.36f, 0.69f) };
        public bool Open { get; private set; }
        public bool OwnsLock
        {
            get
            {
                // True only while this panel, its close action and the UI lock are all still
                // installed in TaskManager; if the game swaps any of them, secret input stops
                // here.
                return Open && tasks && tasks.Panel == panel && tasks.CloseUIAction == close && tasks.LockState == LockState.UI;
            }
        }
        public bool CapturedInput
        {
            get
            {
                // True only on the frame Escape or BindKey consumed a key, so callers can ignore
                // that key press for their own actions.
                return capturedFrame == Time.frameCount;
            }
        }
        private ConfigEntry<KeyCode> captureKey;
        private bool bindingConflict;
        /// <summary>
        /// Every KeyCode value, scanned in enum order while a binding waits for a key.
        /// </summary>
        private static readonly KeyCode[] Keys = (KeyCode[])Enum.GetValues(typeof(KeyCode));
        /// <summary>
        /// Static because the Harmony prefix is static; it holds the frame on which Escape must
        /// read as not pressed.
        /// </summary>
        private static int escapeFrame = -1;
        private int capturedFrame = -1;
        /// <summary>
        /// Realtime seconds before which an open panel skips its periodic Refresh.
        /// </summary>
        private double nextRefresh;
        /// <summary>
        /// Last bound keys used to build the hint text; a mismatch with config triggers a rebuild.
        /// </summary>
        private KeyCode equipKey, swingKey, handKey, counterKey;
        private Vector2 lastScreen;
        private bool cursorVisible;
        private CursorLockMode cursorLock;
        private string hintValue;
        internal const string Dedication = "Love of my life. This mod is for you. Even though you'll end up bonking me with it smh. I love you anyway, stinkbug.";
        private CanvasGroup secretGroup;
        /// <summary>
        /// secretUntil is zero while no note is showing; otherwise it is the realtime the note
        /// ends, and secretStarted is when it began.
        /// </summary>
        private double secretUntil, secretStarted;
        private NoteWords noteWords;
        private AudioClip fart;
        private AudioSource secretAudio;
        private readonly SecretKeys secretKeys = new SecretKeys();

        internal int SecretActivations { get; private set; }

        public BatSettings(BonkRoot root)
        {
            owner = root;
            close = () => SetOpen(false);
            // Prefers the native UI font. Otherwise it takes the first TextMeshPro label in the
            // scene that has a font, and throws if neither exists.
            NativeUi native = new NativeUi();
            font = native.Font;
            if (!font)
            {
                TextMeshProUGUI[] existing = UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None);
                for (int index = 0; index < existing.Length; index++)
                {
                    if (existing[index].font)
                    {
                        font = existing[index].font;
                        break;
                    }
                }
            }
            if (!font) throw new InvalidOperationException("The game's UI font is not available");
            // Draws a white 32×32 rounded square. dx and dy measure how far a pixel lies outside
            // the solid 8..23 core, and alpha fades over about one pixel at radius 8.5. Example:
            // (8,8) gives distance 0 and alpha 1; (0,16) gives 8 and alpha 0.5; (0,0) gives about
            // 11.3 and alpha 0.
            texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            texture.name = "Bonk Together rounded UI";
            texture.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[1024];
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
            {
                float dx = Mathf.Max(8 - x, 0, x - 23), dy = Mathf.Max(8 - y, 0, y - 23);
                pixels[y * 32 + x] = new Color(1, 1, 1, Mathf.Clamp01(8.5f - Mathf.Sqrt(dx * dx + dy * dy)));
            }
            texture.SetPixels(pixels); texture.Apply();
            // The 9-pixel border makes sliced images keep the corners unstretched at any box size.
            rounded = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(9, 9, 9, 9));

            canvasObject = new GameObject("Bonk Together controls", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasObject.transform.SetParent(root.transform, false);
            canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above screen-space canvases with lower
            // orders.
            canvas.sortingOrder = 24000;
            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales layout from a 1280×720 design, blending width and height equally; at
            // 1920×1080 the scale factor is 1.5.
            scaler.referenceResolution = new Vector2(1280, 720);
            scaler.matchWidthOrHeight = 0.5f;

            // A full-screen, nearly clear catcher. Clicking anywhere outside the panel closes it.
            // It is anchored to all four edges, so the Box position is overridden.
            shield = Box(canvasObject.transform, "Dismiss settings", new Color(0, 0, 0, 0.14f), 0, 0, 0, 0, false);
            RectTransform shieldRect = shield.GetComponent<RectTransform>();
            shieldRect.anchorMin = Vector2.zero; shieldRect.anchorMax = Vector2.one; shieldRect.offsetMin = shieldRect.offsetMax = Vector2.zero;
            shield.AddComponent<Button>().onClick.AddListener(() => SetOpen(false));
            shield.SetActive(false);

            // Placed 16 units from the left and 66 from the bottom, because Box uses bottom-left,
            // y-up coordinates for direct canvas children. Everything inside the panel uses
            // top-left, y-down coordinates.
            panel = Box(canvasObject.transform, "Settings", Paper, 16, 66, 392, 634);
            if (native.Frame) native.Style(panel.GetComponent<Image>(), native.FrameImage, 392f);
            header = Box(panel.transform, "Tape header", Accent, 0, 0, 392, 52).GetComponent<Image>();
            if (native.Header) native.Style(header, native.HeaderImage, 392f);
            Box(panel.transform, "Header edge", Ink, 0, 50, 392, 2, false);
            Label(panel.transform, "Bonk Together", 22, 12, 235, 30, 23, Ink);
            // Switches between the bat and world pages. The tape swatches and key bindings sit on
            // the panel itself, so they stay visible on both pages.
            Button pageButton = Button(panel.transform, "World", 268, 13, 62, 28, () =>
            {
                bool world = !worldPage.activeSelf;
                worldPage.SetActive(world);
                batPage.SetActive(!world);
                Refresh();
            });
            pageButton.name = "World settings";
            // The page button names the page it will switch to, not the one currently shown.
            refresh.Add(() => pageButton.GetComponentInChildren<TextMeshProUGUI>().text = worldPage.activeSelf ? "Bat" : "World");
            // The text is left empty when the native close sprite exists, because that sprite
            // provides its own mark.
            Button closeButton = Button(panel.transform, native.Close ? "" : "×", 352, 17, 22, 22, () => SetOpen(false));
            closeButton.name = "Close";
            if (native.Close)
            {
                native.Style(closeButton.GetComponent<Image>(), native.CloseImage, 392f);
                closeButton.GetComponent<Image>().color = native.CloseImage.color;
            }
            Label(panel.transform, "Grip tape", 22, 58, 130, 24, 17, Muted);
            tapeName = Label(panel.transform, "", 200, 58, 170, 24, 17, Ink);
            tapeName.alignment = TextAlignmentOptions.Right;
            for (int index = 0; index < 7; index++)
            {
                // Copies the loop index because the for-loop variable is shared across iterations;
                // without the copy every swatch would select index 7.
                int selection = index;
                // Swatches sit 50 units apart starting at x 22, so the seventh spans 322 to 364
                // inside the 392-wide panel. Only the first, the none-tape entry, gets a caption.
                swatches[index] = Button(panel.transform, index == 0 ? "–" : "", 22 + index * 50, 92, 42, 36, () =>
                {
                    Plugin.Tape.Value = (GripTape)selection; owner.SettingsChanged(); Refresh();
                });
                swatches[index].GetComponent<Image>().color = Palette[index];
                swatches[index].name = ((GripTape)index).ToString();
                ColorBlock colors = swatches[index].colors;
                // White tint leaves the swatch's own colour unchanged. Highlight above 1 brightens
                // it on hover, and pressed darkens it by 25%.
                colors.normalColor = Color.white;
                colors.highlightedColor = new Color(1.15f, 1.15f, 1.15f);
                colors.pressedColor = new Color(0.75f, 0.75f, 0.75f);
                swatches[index].colors = colors;
            }
            // Toggle and Slider place widgets under controlsParent, so it is switched before each
            // page's group of calls. The world page starts hidden.
            batPage = Page("Bat options"); worldPage = Page("World options"); worldPage.SetActive(false);
            controlsParent = batPage.transform;
            Toggle("Swing trails", Plugin.Trails, 146);
            Toggle("Impact dust", Plugin.Dust, 180);
            Toggle("Surface fragments", Plugin.Debris, 214);
            Toggle("Scenery squash", Plugin.Deformation, 248);
            // Volume 0.5 shows as "50%".
            Slider("Volume", Plugin.Volume, 0f, 1f, 292, v => Mathf.RoundToInt(v * 100f) + "%");
            // Shows shake as a percentage of the 0.1 maximum: 0.05 shows "50%", and anything at or
            // below 0.00001 shows "Off".
            Slider("Camera shake", Plugin.Shake, 0f, 0.1f, 350, v => v <= 0.00001f ? "Off" : Mathf.RoundToInt(v / 0.1f * 100f) + "%");
            Toggle("Hear other bats", Plugin.PeerSounds, 412);
            Toggle("Receive hit reactions", Plugin.Reactions, 446);
            Toggle("Show controls", Plugin.Hints, 480);
            Toggle("Equip flourish", Plugin.Flourish, 514);
            controlsParent = worldPage.transform;
            Toggle("Falling coconuts", Plugin.Coconuts, 146);
            Toggle("NPC replies", Plugin.NpcReplies, 180);
            Toggle("Umbrella launch", Plugin.UmbrellaLaunch, 214);
            Toggle("Bat basketball", Plugin.Basketball, 248);
            Toggle("Allow ball disarms", Plugin.BallDisarms, 282);
            Slider("Launch distance", Plugin.LaunchDistance, 20f, 160f, 330, v => Mathf.RoundToInt(v) + " m");
            // The hint labels are parented directly to the world page rather than through
            // controlsParent, so they appear only there.
            Label(worldPage.transform, "Hints", 22, 392, 348, 25, 17, Ink);
            Label(worldPage.transform, "• Try hitting a shade with a charged swing\n• Try hitting a basketball your friend's holding\n• Try hitting a basketball\n• Try hitting a person", 22, 427, 348, 112, 14, Muted);

            controlsParent = panel.transform;
            // Binding buttons are 81 wide and start 89 apart at 22, 111, 200 and 289, which fills
            // the 348-unit content width.
            Binding("Equip", Plugin.EquipKey, 22); Binding("Swing", Plugin.SwingKey, 111); Binding("Hand", Plugin.HandKey, 200);
            Binding("Counter", Plugin.CounterKey, 289);
            Label(panel.transform, "Tap: Swing   ·   Hold and release: Overhead", 22, 600, 348, 24, 13, Muted).alignment = TextAlignmentOptions.Midline;

            // Added last so it draws over all panel content. raycastTarget is off so it does not
            // block clicks on the controls beneath.
            if (native.Border)
            {
                Image border = Box(panel.transform, "Native border", Ink, 0, 0, 392, 634).GetComponent<Image>();
                native.Style(border, native.BorderImage, 392f);
                border.raycastTarget = false;
            }
            panel.SetActive(false);

            // Width starts at zero; FitText sizes the hint from its text on the first Tick.
            GameObject hintObject = Box(canvasObject.transform, "Controls hint", Paper, 16, 16, 0, 34);
            // Fully transparent and not clickable until Tick gives it alpha.
            hintRect = hintObject.GetComponent<RectTransform>(); hint = hintObject.AddComponent<CanvasGroup>(); hint.alpha = 0; hint.blocksRaycasts = false;
            hintText = Label(hintObject.transform, "", 12, 7, 0, 20, 14, Ink); hintText.overflowMode = TextOverflowModes.Overflow;
            // Clicking the visible hint toggles the settings panel.
            hintObject.AddComponent<Button>().onClick.AddListener(() => SetOpen(!Open));

            // Box sets bottom-left anchoring first. The anchors and pivot are then moved to top
            // centre, and Tick sets the real position each frame from the safe area.
            GameObject counterObject = Box(canvasObject.transform, "Session counter", Paper, 0, -16, 0, 34);
            counterObject.GetComponent<Image>().raycastTarget = false;
            counterRect = counterObject.GetComponent<RectTransform>(); counterRect.anchorMin = counterRect.anchorMax = counterRect.pivot = new Vector2(0.5f, 1);
            counter = counterObject.AddComponent<CanvasGroup>(); counter.alpha = 0; counter.blocksRaycasts = false; counter.interactable = false;
            counterText = Label(counterObject.transform, "", 14, 7, 0, 20, 14, Muted); counterText.alignment = TextAlignmentOptions.Center;

            // Created after the panel and hint, so the note draws over them when shown.
            CreateSecrets();
            escapePatch = new Harmony("examplemaker.ontogether.bonktogether.settings");
            escapePatch.Patch(
                AccessTools.PropertyGetter(typeof(InputManager), "IsEscapeKeyDown"),
                prefix: new HarmonyMethod(typeof(BatSettings), nameof(EscapeGuard)));
            Refresh();
        }

        /// <summary>
        /// Harmony prefix on the IsEscapeKeyDown getter. Returning true runs the game's getter
        /// normally; on the frame Escape stamped, it forces the result to false and skips the
        /// original.
        /// </summary>
        private static bool EscapeGuard(ref bool __result)
        {
            if (escapeFrame != Time.frameCount) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Handles Escape by priority: an open note is dismissed first, then a pending key capture
        /// is cancelled, and only otherwise is the panel closed. Both frame stamps are set, so the
        /// game and CapturedInput callers ignore the same key press.
        /// </summary>
        public void Escape()
        {
            if (!Open) return;
            escapeFrame = capturedFrame = Time.frameCount;
            if (secretUntil > 0)
            {
                DismissSecret();
                return;
            }
            if (captureKey != null)
            {
                captureKey = null;
                bindingConflict = false;
                Refresh();
            }
            else SetOpen(false);
        }

        /// <summary>
        /// Repeated calls with the current state do nothing. Each real change clears typed secret
        /// input and hides the note.
        /// </summary>
        public void SetOpen(bool value)
        {
            if (value == Open) return;
            secretKeys.Clear();
            DismissSecret();
            if (value)
            {
                PlayerController controller = GameAccess.LocalPlayer;
                PlayerMovementController movement = controller ? controller.GetComponentInChildren<PlayerMovementController>() : null;
                // Opening is refused, and Open stays false, when there is no local movement
                // controller, it is not ready for UI, TaskManager is missing, the lock is not
                // Normal, or the game is writing.
                if (!movement || movement.IsNotReadyForUI()) return;
                tasks = MonoSingleton<TaskManager>.I;
                if (!tasks || tasks.LockState != LockState.Normal || tasks.IsWriting) return;
                // The previous panel slot is saved before being overwritten so closing can put it
                // back unchanged.
                previousPanel = tasks.Panel; previousType = tasks.PanelType; previousClose = tasks.CloseUIAction;
                tasks.Panel = panel; tasks.PanelType = ClosePanelType.RightClick; tasks.CloseUIAction = close;
                tasks.SetLockState(LockState.UI);
                Open = true;
                // The cursor state is saved before freeing the cursor, so closing can return to
                // the game's locked or hidden mode.
                cursorVisible = Cursor.visible;
                cursorLock = Cursor.lockState;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                owner.SettingsOpened();
                Refresh();
            }
            else
            {
                // Open is cleared before TaskManager is touched, so OwnsLock is already false
                // during the restore.
                Open = false;
                captureKey = null;
                // Restores only when TaskManager still holds this panel and close action. If the
                // game has replaced them, its newer state is left alone, and the lock is reset
                // only if it is still UI.
                bool owned = tasks && tasks.Panel == panel && tasks.CloseUIAction == close;
                if (owned)
                {
                    tasks.Panel = previousPanel; tasks.PanelType = previousType; tasks.CloseUIAction = previousClose;
                    if (tasks.LockState == LockState.UI) tasks.SetLockState(LockState.Normal);
                }
                tasks = null;
                // The cursor is restored only when it is still the free, visible cursor this class
                // set, so a lock the game applied meanwhile is not undone.
                if (owned && Cursor.lockState == CursorLockMode.None && Cursor.visible)
                {
                    Cursor.lockState = cursorLock;
                    Cursor.visible = cursorVisible;
                }
                // Clears UI focus only when it sits on one of this canvas's objects, so a stale
                // selection cannot keep receiving input after close.
                if (EventSystem.current && EventSystem.current.currentSelectedGameObject &&
                    EventSystem.current.currentSelectedGameObject.transform.IsChildOf(canvasObject.transform))
                    EventSystem.current.SetSelectedGameObject(null);
            }
            if (panel) panel.SetActive(value);
            if (shield) shield.SetActive(value);
        }

        /// <summary>
        /// While open, the shield covers the whole screen, so every point is blocked. Otherwise
        /// only points over the hint are blocked, and only while it accepts clicks.
        /// </summary>
        public bool BlocksPointer(Vector2 point)
        {
            return Open || (hint.blocksRaycasts && RectTransformUtility.RectangleContainsScreenPoint(hintRect, point));
        }

        public void Tick(bool equipped, float alpha, bool usable)
        {
            TickSecrets(Time.realtimeSinceStartupAsDouble);
            // Closes whenever the owner reports the panel unusable or the window loses focus.
            if (Open && (!usable || !Application.isFocused)) SetOpen(false);
            if (Open && Input.GetKeyDown(KeyCode.Escape)) Escape();
            else if (Open && captureKey != null && Input.anyKeyDown)
                foreach (KeyCode key in Keys)
                    if (key != KeyCode.None && Input.GetKeyDown(key)) { BindKey(key); break; }
            bool hoveringHint = RectTransformUtility.RectangleContainsScreenPoint(hintRect, Input.mousePosition);
            // Hidden when nothing is equipped or hints are off. Fully shown while the panel is
            // open, or while hovered if the caller's fade is above zero. Otherwise it uses the
            // caller's fade.
            hint.alpha = !equipped || !Plugin.Hints.Value ? 0 : Open || (hoveringHint && alpha > 0) ? 1 : alpha;
            // A nearly invisible hint stops catching clicks below 5% alpha.
            hint.blocksRaycasts = hint.alpha > 0.05f;
            bool layoutChanged = lastScreen != new Vector2(Screen.width, Screen.height);
            // Rebuilds the hint only when a binding changed or on first use. A cleared counter key
            // is passed as null.
            if (hintValue == null || equipKey != Plugin.EquipKey.Value || swingKey != Plugin.SwingKey.Value || handKey != Plugin.HandKey.Value || counterKey != Plugin.CounterKey.Value)
            {
                equipKey = Plugin.EquipKey.Value; swingKey = Plugin.SwingKey.Value; handKey = Plugin.HandKey.Value; counterKey = Plugin.CounterKey.Value;
                hintValue = EquipHint.Controls(KeyNames.Display(equipKey, true), KeyNames.Display(swingKey, true), KeyNames.Display(handKey, true), counterKey == KeyCode.None ? null : KeyNames.Display(counterKey, true), true)
                    .Replace("#FAEDD4", "#624B53").Replace("#BDB0A6", "#756E70");
                hintText.text = hintValue; layoutChanged = true;
            }
            // Resizes the hint on a new text or on any screen size change, since the width cap
            // depends on screen width.
            if (layoutChanged) FitText(hintRect, hintText, 24);
            string counterValue; float counterAlpha;
            // The owner supplies the counter text and fade for the current realtime.
            owner.CounterState(Time.realtimeSinceStartupAsDouble, out counterValue, out counterAlpha);
            counter.alpha = counterAlpha;
            // The bitwise | binds tighter than &&, so this reads as counterAlpha > 0 && (text
            // changed | layout changed). A hidden counter is never resized.
            if (counterAlpha > 0 && counterText.text != counterValue | layoutChanged)
            {
                counterText.text = counterValue;
                FitText(counterRect, counterText, 28);
            }
            Rect safe = Screen.safeArea;
            // Centres the counter on the safe area's centre rather than the screen's, 16 screen
            // pixels below the safe top. Both terms are divided by the scale factor to convert to
            // canvas units. Example: 1920×1080 with a full safe area and scale 1.5 gives (0,
            // -10.67).
            counterRect.anchoredPosition = new Vector2((safe.center.x - Screen.width * 0.5f) / canvas.scaleFactor, -(Screen.height - safe.yMax + 16f) / canvas.scaleFactor);
            lastScreen = new Vector2(Screen.width, Screen.height);
            if (Open && Time.realtimeSinceStartupAsDouble >= nextRefresh)
            {
                // Limits periodic refresh to about ten times per second, which catches config
                // values changed outside this panel.
                nextRefresh = Time.realtimeSinceStartupAsDouble + 0.1;
                Refresh();
            }
        }

        /// <summary>
        /// Width is the text's natural width, capped by the screen width minus 32 pixels in canvas
        /// units, less the padding, and never below 100. Example: at 1280 wide and scale 1 with
        /// padding 24, the cap is 1224. Height comes from wrapping at that width, with a minimum of
        /// 20. The box adds the padding and 14 more, which covers the label's 7-unit inset above
        /// and below.
        /// </summary>
        private void FitText(RectTransform rect, TextMeshProUGUI text, float padding)
        {
            float width = Mathf.Min(text.GetPreferredValues(text.text).x, Mathf.Max(100, (Screen.width - 32) / canvas.scaleFactor - padding));
            float height = Mathf.Max(20, text.GetPreferredValues(text.text, width, float.PositiveInfinity).y);
            text.rectTransform.sizeDelta = new Vector2(width, height);
            rect.sizeDelta = new Vector2(width + padding, height + 14);
        }

        private void Refresh()
        {
            foreach (Action action in refresh) action();
            string name = Plugin.Tape.Value.ToString();
            if (tapeName.text != name) tapeName.text = name;
            // Tints the header 42% of the way from paper toward the selected tape colour.
            header.color = Color.Lerp(Paper, Palette[(int)Plugin.Tape.Value], 0.42f);
            for (int index = 0; index < swatches.Length; index++)
            {
                Outline mark = swatches[index].GetComponent<Outline>();
                // The Outline is added lazily on the first Refresh. Afterwards it is only enabled
                // on the selected swatch.
                if (!mark) mark = swatches[index].gameObject.AddComponent<Outline>();
                mark.effectColor = Ink; mark.effectDistance = new Vector2(2, -2);
                mark.enabled = index == (int)Plugin.Tape.Value;
            }
        }
        private void Toggle(string name, ConfigEntry<bool> entry, float y)
        {
            // The label is offset 5 down so its 25-unit height lines up with the 30-unit button at
            // the same row y.
            Label(controlsParent, name, 22, y + 5, 275, 25, 17, Ink);
            // Each click flips the entry, notifies the owner and refreshes, so the button caption
            // and colour follow at once.
            Button button = Button(controlsParent, "", 310, y, 60, 30, () => { entry.Value = !entry.Value; owner.SettingsChanged(); Refresh(); });
            TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>();
            refresh.Add(() =>
            {
                string text = entry.Value ? "On" : "Off";
                if (label.text != text) label.text = text;
                label.color = Ink;
                Image image = button.GetComponent<Image>();
                Color color = entry.Value ? Accent : new Color(0.86f, 0.84f, 0.81f);
                // Colour and text are compared before assignment, so the frequent Refresh calls
                // leave unchanged graphics as they are.
                if (image.color != color) image.color = color;
            });
        }

        private void Slider(string name, ConfigEntry<float> entry, float min, float max, float y, Func<float, string> display)
        {
            Label(controlsParent, name, 22, y, 260, 24, 17, Ink);
            TextMeshProUGUI valueLabel = Label(controlsParent, "", 300, y, 70, 24, 16, Muted);
            valueLabel.alignment = TextAlignmentOptions.Right;
            // The 348×24 slider sits 25 below its label, with a 6-high track centred vertically in
            // it.
            GameObject sliderObject = Box(controlsParent, name + " slider", Color.clear, 22, y + 25, 348, 24);
            Box(sliderObject.transform, "Track", new Color(0.32f, 0.29f, 0.32f), 0, 9, 348, 6);
            Slider slider = sliderObject.AddComponent<Slider>();
            slider.minValue = min; slider.maxValue = max;
            GameObject fillArea = new GameObject("Fill area", typeof(RectTransform));
            fillArea.transform.SetParent(sliderObject.transform, false);
            RectTransform fillAreaRect = fillArea.GetComponent<RectTransform>();
            // The fill area stretches across the slider and is 6 units tall. The Slider component
            // resizes the fill inside it to the current value.
            fillAreaRect.anchorMin = new Vector2(0, 0.5f); fillAreaRect.anchorMax = new Vector2(1, 0.5f);
            fillAreaRect.sizeDelta = new Vector2(0, 6);
            GameObject fill = Box(fillArea.transform, "Fill", Accent, 0, 0, 0, 0);
            RectTransform fillRect = fill.GetComponent<RectTransform>();
            fillRect.anchorMin = Vector2.zero; fillRect.anchorMax = Vector2.one; fillRect.offsetMin = fillRect.offsetMax = Vector2.zero;
            slider.fillRect = fill.GetComponent<RectTransform>();
            GameObject handleArea = new GameObject("Handle area", typeof(RectTransform));
            handleArea.transform.SetParent(sliderObject.transform, false);
            RectTransform handleAreaRect = handleArea.GetComponent<RectTransform>();
            // A zero-height handle area spanning the width, so the 18×18 handle centres on the
            // track as the Slider moves it.
            handleAreaRect.anchorMin = new Vector2(0, 0.5f); handleAreaRect.anchorMax = new Vector2(1, 0.5f);
            handleAreaRect.sizeDelta = Vector2.zero;
            GameObject handle = Box(handleArea.transform, "Handle", Ink, 0, 0, 18, 18);
            RectTransform handleRect = handle.GetComponent<RectTransform>();
            handleRect.pivot = handleRect.anchorMin = handleRect.anchorMax = new Vector2(0.5f, 0.5f);
            handleRect.anchoredPosition = Vector2.zero;
            handleRect.sizeDelta = new Vector2(18, 18);
            slider.handleRect = handle.GetComponent<RectTransform>(); slider.targetGraphic = handle.GetComponent<Image>();
            // SetValueWithoutNotify keeps setup and Refresh from firing onValueChanged. Only drags
            // write back to the entry.
            slider.SetValueWithoutNotify(entry.Value);
            slider.onValueChanged.AddListener(v => entry.Value = v);
            refresh.Add(() => { slider.SetValueWithoutNotify(entry.Value); string text = display(entry.Value); if (valueLabel.text != text) valueLabel.text = text; });
        }

        private void Binding(string name, ConfigEntry<KeyCode> entry, float x)
        {
            // Clicking starts key capture for this entry. Tick or BindKey then takes the next key.
            Button button = Button(panel.transform, "", x, 553, 81, 38, () => { captureKey = entry; bindingConflict = false; Refresh(); });
            button.name = name + " key";
            TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>();
            label.fontSize = 13;
            label.enableAutoSizing = true;
            label.fontSizeMin = 10;
            label.fontSizeMax = 13;
            refresh.Add(() =>
            {
                string caption = "<color=#756E70><size=85%>" + name + "</size></color>";
                // While capturing, the text shows a prompt, or the conflict message after a
                // rejected key. The counter entry alone mentions that Delete clears it. Otherwise
                // it shows the key name above a smaller grey caption.
                string text = captureKey == entry ? (bindingConflict ? "In use\nTry another" : entry == Plugin.CounterKey ? "New key\nDel clears" : "Press key\nEsc cancels") : KeyNames.Display(entry.Value, false) + "\n" + caption;
                if (label.text != text) label.text = text;
            });
        }

        private GameObject Page(string name)
        {
            // Fills the whole panel, so page children share the panel's top-left coordinates with
            // the widgets that sit outside any page.
            GameObject page = new GameObject(name, typeof(RectTransform));
            page.transform.SetParent(panel.transform, false);
            RectTransform rect = page.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
            return page;
        }

        /// <summary>
        /// Returns true only when a key was stored. Escape cancels capture through Escape. Delete
        /// on the counter entry becomes None, which clears it. A key already bound to one of the
        /// other three entries is rejected and flagged, and capture stays active. None is rejected
        /// for every other entry.
        /// </summary>
        internal bool BindKey(KeyCode key)
        {
            if (captureKey == null) return false;
            if (key == KeyCode.Escape) { Escape(); return false; }
            if (captureKey == Plugin.CounterKey && key == KeyCode.Delete) key = KeyCode.None;
            if (key != KeyCode.None)
            {
                ConfigEntry<KeyCode>[] all = new[]
                {
                    Plugin.EquipKey, Plugin.SwingKey, Plugin.HandKey, Plugin.CounterKey
                };
                for (int index = 0; index < all.Length; index++)
                    if (all[index] != captureKey && all[index].Value == key) { bindingConflict = true; capturedFrame = Time.frameCount; Refresh(); return false; }
            }
            else if (captureKey != Plugin.CounterKey) return false;
            // On success, ends capture and stamps the frame so the same key press does not also
            // trigger its new action.
            captureKey.Value = key;
            captureKey = null;
            bindingConflict = false;
            capturedFrame = Time.frameCount;
            owner.SettingsChanged(); Refresh(); return true;
        }

        /// <summary>
        /// Direct canvas children are anchored at bottom-left with y pointing up. All other
        /// children are anchored at their parent's top-left with y pointing down, so y is negated.
        /// </summary>
        private GameObject Box(Transform parent, string name, Color color, float x, float y, float width, float height, bool round = true)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform), typeof(Image));
            gameObject.transform.SetParent(parent, false);
            RectTransform rect = gameObject.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0, parent == canvasObject.transform ? 0 : 1);
            rect.pivot = new Vector2(0, parent == canvasObject.transform ? 0 : 1);
            rect.anchoredPosition = new Vector2(x, parent == canvasObject.transform ? y : -y);
            rect.sizeDelta = new Vector2(width, height);
            Image image = gameObject.GetComponent<Image>();
            image.color = color;
            if (round)
            {
                image.sprite = rounded;
                image.type = Image.Type.Sliced;
            }
            return gameObject;
        }

        private TextMeshProUGUI Label(Transform parent, string value, float x, float y, float width, float height, int size, Color color)
        {
            // Uses the text as the object name, or "Label" when the text is empty.
            GameObject gameObject = new GameObject(value.Length > 0 ? value : "Label", typeof(RectTransform), typeof(TextMeshProUGUI));
            gameObject.transform.SetParent(parent, false);
            RectTransform rect = gameObject.GetComponent<RectTransform>();
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            TextMeshProUGUI text = gameObject.GetComponent<TextMeshProUGUI>();
            text.font = font; text.fontSize = size; text.text = value; text.color = color;
            // raycastTarget is off so labels never take clicks from the buttons they sit on.
            text.raycastTarget = false; text.alignment = TextAlignmentOptions.MidlineLeft; text.overflowMode = TextOverflowModes.Overflow;
            return text;
        }

        private Button Button(Transform parent, string value, float x, float y, float width, float height, UnityAction click)
        {
            // The caption is used as the object name, or "Option" when empty. Callers rename
            // buttons whose caption changes.
            GameObject gameObject = Box(parent, value.Length > 0 ? value : "Option", new Color(0.92f, 0.87f, 0.8f), x, y, width, height);
            Button button = gameObject.AddComponent<Button>();
            Label(gameObject.transform, value, 0, 0, width, height, 15, Ink).alignment = TextAlignmentOptions.Center;
            button.onClick.AddListener(click);
            // Navigation is disabled so keyboard or gamepad input cannot move focus between these
            // buttons.
            Navigation navigation = button.navigation; navigation.mode = Navigation.Mode.None; button.navigation = navigation;
            return button;
        }

        public void Dispose()
        {
            // Closes first so TaskManager and the cursor are restored while the objects still
            // exist. The patch is then removed before the canvas and owned assets are destroyed.
            SetOpen(false);
            DisposeSecrets();
            escapePatch.UnpatchSelf();
            if (canvasObject) canvasObject.SetActive(false);
            UnityEngine.Object.Destroy(canvasObject); UnityEngine.Object.Destroy(rounded); UnityEngine.Object.Destroy(texture);
        }

        private void CreateSecrets()
        {
            // An 800×250 note centred on the screen. It is hidden and click-through until a secret
            // sequence shows it.
            GameObject note = Box(canvasObject.transform, "A little note", Paper, 0, 0, 800, 250);
            RectTransform noteRect = note.GetComponent<RectTransform>();
            noteRect.pivot = noteRect.anchorMin = noteRect.anchorMax = new Vector2(0.5f, 0.5f);
            noteRect.anchoredPosition = Vector2.zero;
            secretGroup = note.AddComponent<CanvasGroup>(); secretGroup.alpha = 0;
            secretGroup.blocksRaycasts = false;
            // The Mask clips the hearts graphic to the note's rounded shape while still drawing
            // the note itself.
            note.AddComponent<Mask>().showMaskGraphic = true;
            GameObject hearts = new GameObject("Quiet hearts", typeof(RectTransform), typeof(CanvasRenderer), typeof(NoteHearts));
            hearts.transform.SetParent(note.transform, false);
            RectTransform heartsRect = hearts.GetComponent<RectTransform>();
            heartsRect.anchorMin = Vector2.zero; heartsRect.anchorMax = Vector2.one; heartsRect.offsetMin = heartsRect.offsetMax = Vector2.zero;
            Graphic heartsGraphic = hearts.GetComponent<NoteHearts>();
            heartsGraphic.color = Color.white;
            heartsGraphic.raycastTarget = false;
            TextMeshProUGUI label = Label(note.transform, Dedication, 146, 65, 508, 120, 22, Ink);
            // Rich text is off so the text is shown as written.
            label.richText = false;
            label.alignment = TextAlignmentOptions.Center;
            noteWords = new NoteWords(label);
            // Clicking the note dismisses it early.
            note.AddComponent<Button>().onClick.AddListener(DismissSecret);
        }

        private void DismissSecret()
        {
            // Checks for missing objects because this also runs from SetOpen and Dispose, which
            // may happen before CreateSecrets or after destruction.
            if (secretGroup)
            {
                secretGroup.alpha = 0;
                secretGroup.blocksRaycasts = false;
            }
            if (noteWords != null) noteWords.Reset();
            secretUntil = 0;
        }

        internal void TypeSecret(string input, double now)
        {
            // Typing is accepted only while the panel is open and holds the lock, no binding is
            // pending, and the game is not taking text. Any other state discards the partial
            // sequence.
            if (!Open || !OwnsLock || captureKey != null || GameAccess.Typing())
            {
                secretKeys.Clear();
                return;
            }
            // Feed returns 0 while no sequence has completed, 1 to show the note, and any other
            // value to play the sound. Each completion counts as an activation.
            int secret = secretKeys.Feed(input, now);
            if (secret == 0) return;
            SecretActivations++;
            if (secret == 1)
            {
                noteWords.Reset();
                secretStarted = now;
                // Shows the note for 10 seconds. Alpha starts at zero and TickSecrets fades it in,
                // while blocksRaycasts makes it take clicks at once.
                secretUntil = now + 10;
                secretGroup.alpha = 0;
                secretGroup.blocksRaycasts = true;
            }
            else
            {
                // The clip and its AudioSource are created on first use only. The source is
                // registered with the game's SFXManager, and the clip plays at 65% of the
                // configured volume.
                if (!fart) fart = ReadFart();
                if (!secretAudio)
                {
                    GameObject audio = new GameObject("Bonk Together menu sound");
                    audio.transform.SetParent(canvasObject.transform, false);
                    secretAudio = audio.AddComponent<AudioSource>();
                    secretAudio.playOnAwake = false;
                    secretAudio.spatialBlend = 0;
                    MonoSingleton<SFXManager>.I.AddPlayerAudio(secretAudio);
                }
                secretAudio.PlayOneShot(fart, Plugin.Volume.Value * 0.65f);
            }
        }

        private void TickSecrets(double now)
        {
            // Closing the panel, losing the lock or losing focus resets both the typed sequence
            // and any visible note.
            if (!Open || !OwnsLock || !Application.isFocused)
            {
                secretKeys.Clear();
                DismissSecret();
                return;
            }
            if (captureKey == null && !string.IsNullOrEmpty(Input.inputString)) TypeSecret(Input.inputString, now);
            if (secretUntil > 0)
            {
                // Multiplies a fade-in, whose input reaches 1 at 0.22 s after start, by a
                // fade-out, whose input runs 0 to 1 across the final second before secretUntil.
                secretGroup.alpha = Core.Motion.Smooth((float)((now - secretStarted) / 0.22)) * (1 - Core.Motion.Smooth((float)(now - (secretUntil - 1))));
                noteWords.Tick(Input.mousePosition, now);
                if (now >= secretUntil) DismissSecret();
            }
        }

        private static AudioClip ReadFart()
        {
            // Loads the sound clip named fart.wav through PcmAudio; it is loaded once and
            // destroyed in DisposeSecrets.
            return PcmAudio.Read("fart.wav", "Flatulence 4 - Dana Example (CC0)");
        }

        private void DisposeSecrets()
        {
            // ReferenceEquals tests the raw reference, so a source Unity already destroyed is
            // still removed from the manager's list.
            SFXManager manager = UnityEngine.Object.FindFirstObjectByType<SFXManager>();
            if (manager && !ReferenceEquals(secretAudio, null)) manager.RemovePlayerAudio(secretAudio);
            if (secretAudio) UnityEngine.Object.Destroy(secretAudio.gameObject);
            if (fart) UnityEngine.Object.Destroy(fart);
        }
    }
}
