using System;
using System.Text;

namespace BonkTogether.Core {
    /// <summary>
    /// Secret-code detection over typed input: keystrokes are held in a window between taps, backspace
    /// removes the last held character, and the text is lower-cased with everything but a-z stripped
    /// before comparison. A pause of more than three seconds between taps clears the window.
    /// </summary>
    internal sealed class SecretKeys {
        private readonly StringBuilder raw = new StringBuilder();
        private double previous = -100;
        private double cooldown;

        public void Clear() { raw.Length = 0; previous = -100; }

        /// <param name="now">Seconds on any monotonic clock; only differences are used.</param>
        public int Feed(string input, double now) {
            // The window is cleared on the pause check even for empty input, so an idle call still
            // expires old keystrokes.
            if (now - previous > 3) raw.Length = 0;
            if (string.IsNullOrEmpty(input)) return 0;
            previous = now;
            foreach (char c in input) {
                if (c == '\b') { if (raw.Length > 0) raw.Length--; }
                else if (!char.IsControl(c)) raw.Append(c);
            }
            // Only the last 80 held characters are kept.
            if (raw.Length > 80) raw.Remove(0, raw.Length - 80);

            var sb = new StringBuilder();
            foreach (var c in raw.ToString().ToLowerInvariant())
                if (c >= 'a' && c <= 'z') sb.Append(c);
            string normalised = sb.ToString();
            int code = normalised.EndsWith("iloveyou", StringComparison.Ordinal) ? 1 : 0;
            // The second code is one or more p, then at least two o, then a p, all at the end,
            // e.g. "pooop".
            int o = normalised.Length - 1;
            while (o >= 0 && normalised[o] == 'p') o--;
            int head = o;
            while (head >= 0 && normalised[head] == 'o') head--;
            // The first code wins when both match.
            if (code == 0 && o < normalised.Length - 1 && o - head >= 2 && head >= 0 && normalised[head] == 'p')
                code = 2;
            // Within 1.5 s of a match further matches are ignored, but the window is not cleared.
            if (code == 0 || now < cooldown) return 0;
            Clear();
            cooldown = now + 1.5;
            return code;
        }
    }
}
