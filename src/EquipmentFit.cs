/*
 * Detects changes to a character's outfit meshes and identifies which renderer is the backpack.
 * The constructor captures skinned renderers with at least 50 bones once. Changed then compares a
 * hash of their meshes and visibility at most every half second. IsBackpack prefers the private
 * outfit slot map and only falls back to the renderer name.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BonkTogether
{
    // Identify the backpack by its outfit slot and fall back to the renderer's name.
    internal sealed class EquipmentFit
    {
        static readonly FieldInfo Slots = typeof(PlayerCustomizationController).GetField("_outfitMeshRenderers", BindingFlags.Instance | BindingFlags.NonPublic);
        readonly SkinnedMeshRenderer[] skins;
        int signature; double next;
        public EquipmentFit(Animator value)
        {
            List<SkinnedMeshRenderer> all = new List<SkinnedMeshRenderer>();
            // Includes inactive children, so outfit parts that are currently hidden are tracked
            // too.
            foreach (SkinnedMeshRenderer skin in value.GetComponentsInChildren<SkinnedMeshRenderer>(true)) if (skin.bones.Length >= 50) all.Add(skin);
            skins = all.ToArray(); signature = Signature();
        }
        public static bool IsBackpack(Animator animator, SkinnedMeshRenderer skin)
        {
            PlayerController player = animator.GetComponentInParent<PlayerController>();
            // Looks for customization under the owning player if there is one, and otherwise above
            // the animator.
            PlayerCustomizationController customization = player ? player.GetComponentInChildren<PlayerCustomizationController>(true) : animator.GetComponentInParent<PlayerCustomizationController>();
            var slots = customization && Slots != null ? Slots.GetValue(customization) as Dictionary<OutfitType, SkinnedMeshRenderer> : null;
            // When the slot map has a backpack entry, only that exact renderer counts.
            if (slots != null && slots.TryGetValue(OutfitType.BACKPACK, out SkinnedMeshRenderer expected)) return skin == expected;
            return string.Equals(skin.name, "Backpack", System.StringComparison.Ordinal);
        }
        int Signature()
        {
            // Rolling 17/31 hash of each live renderer's mesh id and whether it is visible.
            // Overflow wraps, and destroyed renderers are skipped.
            int value = 17;
            foreach (SkinnedMeshRenderer skin in skins) if (skin)
            {
                value = value * 31 + (skin.sharedMesh ? skin.sharedMesh.GetInstanceID() : 0);
                value = value * 31 + (skin.enabled && skin.gameObject.activeInHierarchy ? 1 : 0);
            }
            return value;
        }
        public bool Changed(double now)
        {
            // Rate-limits the check to every 0.5 s and reports each change once, then adopts the
            // new signature.
            if (now < next) return false; next = now + .5;
            int check = Signature(); if (check == signature) return false; signature = check; return true;
        }
    }
}
