/*
 * Loads dialogue lines for six roles from JSON and checks them. The JSON comes from dialogue.json
 * beside the assembly, or from the embedded default when that file is absent. A 64-bit content
 * hash is then computed. Role indices follow the fixed order of the constructor's array, and Count
 * and Line index into it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Security.Cryptography;
using UnityEngine;

namespace BonkTogether
{
    internal sealed class DialogueBank
    {
        readonly string[][] lines;
        public readonly ulong Hash;
        internal DialogueBank(string json)
        {
            Data data = JsonUtility.FromJson<Data>(json);
            if (data == null) throw new InvalidDataException("Dialogue must be a JSON object");
            lines = new[] { data.Librarian, data.Cook, data.Camper, data.Fisher, data.Yoga, data.PumpkinBoy };
            StringBuilder canonical = new StringBuilder();
            foreach (string[] role in lines)
            {
                // A null role or more than 64 lines rejects the whole file, while an empty array
                // is accepted.
                if (role == null || role.Length > 64) throw new InvalidDataException("Each dialogue role needs an array of at most 64 lines. Empty arrays disable that role.");
                // Length prefixes keep the canonical text unambiguous: ["ab"] gives 1:2:ab and
                // ["a","b"] gives 2:1:a1:b.
                canonical.Append(role.Length).Append(':');
                foreach (string line in role)
                {
                    if (string.IsNullOrWhiteSpace(line) || line.Length > 1024 || line.IndexOf('\n') >= 0 || line.IndexOf('\r') >= 0 || line.IndexOf('<') >= 0 || line.IndexOf('>') >= 0)
                        throw new InvalidDataException("Dialogue lines must be nonempty, at most 1024 UTF-16 characters and plain text without markup/newlines.");
                    canonical.Append(line.Length).Append(':').Append(line);
                }
            }
            // The hash is the first eight bytes of SHA-256 over the canonical text, read in
            // machine byte order, so identical dialogue gives an identical hash.
            using (SHA256 sha = SHA256.Create()) Hash = BitConverter.ToUInt64(sha.ComputeHash(Encoding.UTF8.GetBytes(canonical.ToString())), 0);
        }
        static string ReadDefault()
        {
            const string resource = "BonkTogether.dialogue.json";
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true)) return reader.ReadToEnd();
        }
        public static DialogueBank Load()
        {
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "dialogue.json");
            if (!File.Exists(path)) return Default;
            // The size is checked before reading, and anything over 131072 bytes is rejected.
            if (new FileInfo(path).Length > 131072) throw new InvalidDataException("Dialogue file exceeds 128 KiB: " + path);
            return new DialogueBank(File.ReadAllText(path, Encoding.UTF8));
        }
        /// <summary>
        /// Built when the type initializes, so an invalid embedded resource throws there.
        /// </summary>
        public static readonly DialogueBank Default = new DialogueBank(ReadDefault()); // Embedded into the DLL.
        /// <summary>
        /// Out-of-range roles count as zero lines. Line does no bounds check, so callers stay under
        /// Count.
        /// </summary>
        public int Count(int role) => role >= 0 && role < lines.Length ? lines[role].Length : 0;
        public string Line(int role, int index) => lines[role][index];
        [Serializable] sealed class Data { public string[] Librarian, Cook, Camper, Fisher, Yoga, PumpkinBoy; }
    }
}
