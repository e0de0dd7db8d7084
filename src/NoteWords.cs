/*
 * Animates a TextMeshPro label word by word: Tick keeps a copy of the generated vertex data,
 * restores it, then shifts and recolours the characters of the word under the pointer and uploads
 * the mesh. Reset writes the copy back and sets Hovered to -1, which means no word is lit.
 */
using System;
using TMPro;
using UnityEngine;

namespace BonkTogether
{
    // Lifts and tints the word under the pointer while the rest of the text stays put.
    internal sealed class NoteWords
    {
        readonly TMP_Text text;
        /// <summary>
        /// Un-animated vertices and colours per material mesh; null until the first Tick.
        /// </summary>
        TMP_MeshInfo[] original;
        internal int Hovered { get; private set; } = -1;

        internal NoteWords(TMP_Text label)
        {
            text = label;
        }

        internal void Reset()
        {
            Hovered = -1;
            // Without a snapshot nothing has been modified yet, so there is nothing to restore.
            if (original == null) return;
            Restore();
            text.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices | TMP_VertexDataUpdateFlags.Colors32);
        }

        void Restore()
        {
            for (int i = 0; i < original.Length; i++)
            {
                Array.Copy(original[i].vertices, text.textInfo.meshInfo[i].vertices, original[i].vertices.Length);
                Array.Copy(original[i].colors32, text.textInfo.meshInfo[i].colors32, original[i].colors32.Length);
            }
        }

        internal void Tick(Vector2 pointer, double now)
        {
            // A changed text needs a fresh snapshot, or Restore would write back stale geometry.
            if (original == null || text.havePropertiesChanged)
            {
                text.ForceMeshUpdate();
                original = text.textInfo.CopyMeshInfoVertexData();
            }

            int hovered = TMP_TextUtilities.FindIntersectingWord(text, pointer, null);
            // Nothing hovered now or last time: the restore and the vertex upload are both
            // skipped.
            if (hovered < 0 && Hovered < 0) return;
            // Offsets below are added, so restoring first keeps them from piling up frame after
            // frame.
            Restore();
            Hovered = hovered;

            if (hovered >= 0)
            {
                var word = text.textInfo.wordInfo[hovered];
                Color32 red = new Color(.77f,.27f,.32f);
                for (int i = word.firstCharacterIndex; i <= word.lastCharacterIndex; i++)
                {
                    var character = text.textInfo.characterInfo[i];
                    if (!character.isVisible) continue;
                    // TMP_MeshInfo is a struct, but its vertices and colors32 arrays are shared
                    // references, so writes through this copy reach the text.
                    var mesh = text.textInfo.meshInfo[character.materialReferenceIndex];
                    // The character index shifts the phase: x sways by up to 0.6 units and y lifts
                    // between 1.6 and 3.4 units.
                    Vector3 offset = new Vector3(Mathf.Sin((float)now * 17 + i) * .6f,
                                                 2.5f + Mathf.Sin((float)now * 12 + i * .6f) * .9f, 0);
                    for (int p = 0; p < 4; p++)
                    {
                        mesh.vertices[character.vertexIndex + p] += offset;
                        mesh.colors32[character.vertexIndex + p] = red;
                    }
                }
            }

            text.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices | TMP_VertexDataUpdateFlags.Colors32);
        }
    }
}
