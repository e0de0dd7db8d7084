/*
 * Clones the game's NPC speech bubble under this object and keeps only its visuals. Show displays
 * a line for 3.8 s and sets a 5 s cooldown, and each Tick hides an expired bubble and turns a
 * visible one toward the main camera.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BonkTogether;

// A resident NPC's speech bubble, cloned from the game's NPC text bubble.
internal sealed class BonkResident : MonoBehaviour {
    internal int Role;
    internal double Cooldown;
    private GameObject bubble, panel;
    private TMP_Text text;
    private TextFitter fitter;
    private double hideAt;

    internal TMP_Text Text => text;
    internal TextFitter Fitter => fitter;

    internal void Initialize(int role, NPCTextController template) {
        Role = role;
        bubble = Instantiate(template.gameObject, transform, false);
        bubble.name = "Bonk Together resident bubble";
        var controller = bubble.GetComponent<NPCTextController>();
        // The panel, text and fitter references are read from the clone's controller by reflection
        // before its behaviours are destroyed below.
        panel = (GameObject)HarmonyLib.AccessTools.Field(typeof(NPCTextController), "_textPanel").GetValue(controller);
        text = (TMP_Text)HarmonyLib.AccessTools.Field(typeof(NPCTextController), "_textBubble").GetValue(controller);
        fitter = (TextFitter)HarmonyLib.AccessTools.Field(typeof(NPCTextController), "_textFitter").GetValue(controller);
        // Keep only the clone's rendering and layout components.
        foreach (var behaviour in bubble.GetComponentsInChildren<MonoBehaviour>(true)) {
            // NPCTextController is not in this list, so the clone's controller is removed too and
            // cannot drive the bubble.
            if (behaviour is Graphic or TextFitter or LayoutGroup or ContentSizeFitter or LayoutElement or BaseMeshEffect) continue;
            behaviour.enabled = false;
            DestroyImmediate(behaviour);
        }
        // Keeps the bubble out of UI raycasts.
        foreach (var graphic in bubble.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
        panel.SetActive(false);
    }

    internal void Show(string line, double now) {
        text.text = line;
        panel.SetActive(true);
        hideAt = now + 3.8;
        // The cooldown outlasts the visible time by 1.2 s.
        Cooldown = now + 5.0;
    }

    internal void Hide() {
        if (panel) panel.SetActive(false);
        // With hideAt at 0, every later Tick treats the line as expired.
        hideAt = 0;
    }

    internal void Tick(double now) {
        if (!panel) return;
        if (!Plugin.NpcReplies.Value || now >= hideAt) panel.SetActive(false);
        if (!panel.activeSelf) return;
        var main = MonoSingleton<MainSceneManager>.I;
        if (main && main.MainCameraTransform) {
            // Targets a point at the bubble's own height so LookAt turns it only around the
            // vertical axis.
            var p = main.MainCameraTransform.position; p.y = bubble.transform.position.y;
            bubble.transform.LookAt(p);
        }
    }
}
