/*
 * Adds a brief decaying position shake to the player's virtual camera: Kick stores a strength and
 * an end time 0.13 s ahead in unscaled real time, and the Noise-stage callback adds the offset
 * until then.
 */
using Cinemachine;
using UnityEngine;

namespace BonkTogether;

// A short 0.13 s positional shake for local hits, applied at the camera's
// noise stage.
public sealed class BonkCameraShake : CinemachineExtension {
    private double until; private float strength;
    internal static float MaximumObservedOffset;
    internal static void Kick(float amount) {
        if (amount <= 0) return;
        var mgr = MonoSingleton<MainSceneManager>.I;
        if (!mgr || !mgr.PlayerVCamera) return;
        var cam = mgr.PlayerVCamera;
        // The extension is attached once and reused; a new kick replaces the strength and restarts
        // the timer.
        var shake = cam.GetComponent<BonkCameraShake>() ?? cam.gameObject.AddComponent<BonkCameraShake>();
        shake.strength = amount; shake.until = Time.realtimeSinceStartupAsDouble + .13;
    }

    protected override void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime) {
        if (stage != CinemachineCore.Stage.Noise) return;
        double now = Time.realtimeSinceStartupAsDouble;
        float remaining = (float)(until - now); if (remaining <= 0) return;
        float decay = remaining / .13f;
        // Decay falls linearly from 1 to 0; e.g. strength 0.1 halfway through swings up to 0.05
        // sideways and 0.025 vertically.
        var offset = vcam.transform.right * (Mathf.Sin((float)now * 173) * strength * decay) + Vector3.up * (Mathf.Sin((float)now * 139) * strength * .5f * decay);
        MaximumObservedOffset = Mathf.Max(MaximumObservedOffset, offset.magnitude);
        state.PositionCorrection += offset;
    }
}
