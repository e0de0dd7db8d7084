/*
 * Swaps the text of an NPC speech bubble, either the game's NPCTextController or a BonkResident,
 * for a line from the dialogue bank and later puts it back. Hit checks that the bubble is free,
 * picks a font able to show the line, saves the old text, font and timer in one of eight Speech
 * slots, then shows the line and fits the bubble. Tick releases slots that expired or were
 * overwritten; Dispose releases all of them and destroys the fonts built here.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace BonkTogether
{
    // Temporarily replaces NPC bubble text with lines from the dialogue bank.
    internal sealed class NpcBonks : IDisposable
    {
        /// <summary>
        /// One replaced bubble; either Npc with Panel or Resident is set, and Font, Original and
        /// Duration hold what Release writes back.
        /// </summary>
        sealed class Speech
        {
            public NPCTextController Npc;
            public BonkResident Resident;
            public GameObject Panel;
            public TMP_Text Text;
            public string Original;
            public string Line;
            public double Until;
            public float Duration;
            public TMP_FontAsset Font;
            /// <summary>
            /// The font Hit assigned; it equals Font when the original covers every character.
            /// </summary>
            public TMP_FontAsset OwnedFont;
            public NpcBubbleLayout Layout;
        }

        /// <summary>
        /// Fixed slots cap replaced bubbles at eight; Hit returns false when all are taken.
        /// </summary>
        readonly Speech[] speech = new Speech[8];
        readonly int[] lastLine = { -1, -1, -1, -1, -1, -1 };
        /// <summary>
        /// Maps a game font to the copy made for it, so each copy is built once and destroyed in
        /// Dispose.
        /// </summary>
        readonly Dictionary<TMP_FontAsset, TMP_FontAsset> fonts = new Dictionary<TMP_FontAsset, TMP_FontAsset>();
        TMP_FontAsset unicode;
        internal readonly DialogueBank Bank = DialogueBank.Load();

        TMP_FontAsset DisplayFont(TMP_FontAsset original, string line)
        {
            bool missing = false;
            foreach (char c in line)
                if (!original.HasCharacter(c, false, false)) { missing = true; break; }
            if (!missing) return original;
            if (fonts.TryGetValue(original, out TMP_FontAsset font)) return font;
            if (!unicode)
            {
                unicode = TMP_FontAsset.CreateFontAsset("Segoe UI", "Regular", 48);
                if (!unicode) throw new InvalidOperationException("Segoe UI is required for the custom NPC dialogue");
                unicode.name = "Bonk Together Unicode fallback";
            }
            // The copy comes from the original's source font file when it has one; otherwise Segoe
            // UI is used, with the shared Segoe UI asset as fallback either way.
            font = original.sourceFontFile ? TMP_FontAsset.CreateFontAsset(original.sourceFontFile)
                                           : TMP_FontAsset.CreateFontAsset("Segoe UI", "Regular", 48);
            font.name = "Bonk Together NPC font";
            font.fallbackFontAssetTable = new System.Collections.Generic.List<TMP_FontAsset> { unicode };
            fonts.Add(original, font);
            return font;
        }

        internal static int Role(NPCTextController npc)
        {
            return (int)(NPCType)AccessTools.Field(typeof(NPCTextController), "_npcType").GetValue(npc);
        }

        public int Choose(int role, uint swing, ulong session)
        {
            int count = Bank.Count(role);
            if (count == 0) return -1;
            int value = Core.Wire.Variant(swing, session, count);
            // A repeat of the role's last line moves to the next line, wrapping: count 5, last 4
            // and value 4 gives 0.
            return value == lastLine[role] && count > 1 ? (value + 1) % count : value;
        }

        public bool Hit(NPCTextController npc, uint seed, double now)
        {
            if (!Plugin.NpcReplies.Value || !npc) return false;
            int role = Role(npc);
            // Only roles 0 to 3 are handled, and seed must be a line index within that role's
            // bank.
            if (role < 0 || role >= 4 || seed >= (uint)Bank.Count(role)) return false;
            foreach (var existing in speech)
                if (existing != null && existing.Npc == npc && now < existing.Until) return false;
            var panel = (GameObject)AccessTools.Field(typeof(NPCTextController), "_textPanel").GetValue(npc);
            // An active panel means the game is already showing its own bubble, which is left
            // alone.
            if (!panel || panel.activeSelf) return false;
            int index = -1;
            for (int i = 0; i < speech.Length; i++) if (speech[i] == null) { index = i; break; }
            if (index < 0) return false;

            TMP_Text visual = (TMP_Text)AccessTools.Field(typeof(NPCTextController), "_textBubble").GetValue(npc);
            string original = visual.text;
            int line = (int)seed;
            lastLine[role] = line;
            float duration = (float)AccessTools.Field(typeof(NPCTextController), "_currentDuration").GetValue(npc);
            string message = Bank.Line(role, line);
            TMP_FontAsset previous = visual.font, display = DisplayFont(previous, message);
            var layout = new NpcBubbleLayout(visual,
                (TextFitter)AccessTools.Field(typeof(NPCTextController), "_textFitter").GetValue(npc));
            // The slot is filled before any visible change so that Release can undo a partial
            // change if a step below throws.
            speech[index] = new Speech { Npc = npc, Panel = panel, Text = visual, Original = original, Line = message,
                                         Until = now + 5, Duration = duration, Font = previous, OwnedFont = display,
                                         Layout = layout };
            try
            {
                panel.SetActive(true);
                visual.font = display;
                visual.text = message;
                layout.Fit();
                // Writes 3.8 into the native duration field; Release writes back the saved value.
                AccessTools.Field(typeof(NPCTextController), "_currentDuration").SetValue(npc, 3.8f);
            }
            catch
            {
                Release(index);
                throw;
            }
            return true;
        }

        public bool Hit(BonkResident npc, uint seed, double now)
        {
            // Residents also have their own Cooldown, and Tick runs first so expired slots are
            // free for this call.
            if (!Plugin.NpcReplies.Value || !npc || now < npc.Cooldown || seed >= (uint)Bank.Count(npc.Role))
                return false;
            Tick(now);
            int index = -1;
            for (int i = 0; i < speech.Length; i++) if (speech[i] == null) { index = i; break; }
            if (index < 0) return false;
            TMP_Text visual = npc.Text;
            string original = visual.text, message = Bank.Line(npc.Role, (int)seed);
            TMP_FontAsset previous = visual.font, display = DisplayFont(previous, message);
            var layout = new NpcBubbleLayout(visual, npc.Fitter);
            speech[index] = new Speech { Resident = npc, Text = visual, Original = original, Line = message,
                                         Until = now + 5, Font = previous, OwnedFont = display, Layout = layout };
            try
            {
                visual.font = display;
                npc.Show(message, now);
                layout.Fit();
            }
            catch
            {
                Release(index);
                throw;
            }
            // Here the last line is recorded only after the bubble was shown.
            lastLine[npc.Role] = (int)seed;
            return true;
        }

        public void Tick(double now)
        {
            // A slot is released when both owners are destroyed, it has expired, replies are
            // turned off, or the bubble text no longer matches the line because something else
            // wrote to it.
            for (int i = 0; i < speech.Length; i++)
                if (speech[i] != null && ((!speech[i].Npc && !speech[i].Resident) || now >= speech[i].Until ||
                    !Plugin.NpcReplies.Value || (speech[i].Text && speech[i].Text.text != speech[i].Line)))
                    Release(i);
        }

        void Release(int i)
        {
            var speak = speech[i];
            // Font and text are restored only while they still hold what Hit set, so newer content
            // from the game is kept.
            if (speak.Text && speak.Text.font == speak.OwnedFont) speak.Text.font = speak.Font;
            if (speak.Text && speak.Text.text == speak.Line)
            {
                speak.Text.text = speak.Original;
                if (speak.Npc)
                    AccessTools.Field(typeof(NPCTextController), "_currentDuration").SetValue(speak.Npc, speak.Duration);
                if (speak.Panel) speak.Panel.SetActive(false);
            }
            if (speak.Resident) speak.Resident.Hide();
            speak.Layout.Dispose();
            speech[i] = null;
        }

        static void DestroyFont(TMP_FontAsset font)
        {
            if (!font) return;
            foreach (Texture2D atlas in font.atlasTextures) if (atlas) UnityEngine.Object.Destroy(atlas);
            if (font.material) UnityEngine.Object.Destroy(font.material);
            UnityEngine.Object.Destroy(font);
        }

        public void Dispose()
        {
            // Slots are released before fonts are destroyed so each bubble gets its original font
            // back first.
            for (int i = 0; i < speech.Length; i++) if (speech[i] != null) Release(i);
            foreach (var font in fonts.Values) DestroyFont(font);
            fonts.Clear();
            DestroyFont(unicode);
            unicode = null;
        }
    }
}
