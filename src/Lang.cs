using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace NomadModManager
{
    /// <summary>
    /// Translates the mod's words into the game's language.  Two dictionaries ship
    /// inside the mod: Lang.app.json for the words the mod writes itself (messages,
    /// status lines, the mods menu), and Lang.menu.json for words already in the
    /// game.
    /// </summary>
    internal static class Lang
    {
        public static string Code { get; private set; } = "en";
        private static Dictionary<string, string> _words = new Dictionary<string, string>();

        // Translated once and then kept; the menu redraws every frame.
        private static readonly Dictionary<string, string> Memo =
            new Dictionary<string, string>();
        private static readonly Regex Digits = new Regex(@"\d+");

        private static float _nextCheck;

        /// <summary>
        /// Call it every frame.  It notices when the language changes, because the
        /// game can be switched while a game is on.  The locale is checked at most
        /// every five seconds.
        /// </summary>
        public static void Update(string setting)
        {
            // Checked on real time, so a paused game or a time scale of zero still lets a language
            // change through.
            if (Time.realtimeSinceStartup < _nextCheck)
                return;
            _nextCheck = Time.realtimeSinceStartup + 5f;

            // A blank setting or "Game" follows the game's own locale; any other value is taken as
            // a language code.
            var code = (setting ?? "").Trim();
            if (code.Length == 0 || code.Equals("Game", System.StringComparison.OrdinalIgnoreCase))
                code = GameLanguage();

            code = Normalize(code);
            // Reloading only on a changed code keeps the memo and word list from being rebuilt
            // every five seconds.
            if (code == Code)
                return;
            Code = code;
            Load();
        }

        static string GameLanguage()
        {
            try
            {
                // The localization system may not be ready yet, or may throw; English is the
                // fallback either way.
                return LocalizationSettings.SelectedLocale?.Identifier.Code ?? "en";
            }
            catch
            {
                return "en";
            }
        }

        /// <summary>"pt-BR" and "pt" are one language as far as word lists go.</summary>
        static string Normalize(string code)
        {
            code = code.ToLowerInvariant();
            // Any "zh-..." code maps to the single "zh" list, so every Chinese variant shares one
            // file.
            if (code.StartsWith("zh")) return "zh";   // Chinese has subtag dialects
            if (code.StartsWith("pt")) return "pt";
            var two = code.Length >= 2 ? code.Substring(0, 2) : code;
            // A language with no shipped list falls back to English, for example "nl-NL" becomes
            // "en".
            return Shipped.Contains(two) ? two : "en";
        }

        static readonly string[] Shipped =
        {
            "de", "es", "fr", "it", "ja", "ko", "pl", "pt", "ru", "tr", "zh"
        };

        static void Load()
        {
            var dict = new Dictionary<string, string>();

            // English has no files; the dictionary stays empty and T returns every line unchanged.
            if (Code != "en")
                foreach (var file in new[]
                {
                    "Lang.app." + Code + ".json",
                    "Lang.menu." + Code + ".json",
                })
                {
                // One missing or broken file is skipped and logged, so the other file still loads.
                try
                {
                    using var stream = typeof(Lang).Assembly.GetManifestResourceStream(file);
                    if (stream == null) continue;
                    using var reader = new StreamReader(stream);
                    var words = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                        reader.ReadToEnd());
                    if (words == null) continue;
                    // The menu file is read second, so its entries replace app entries with the
                    // same key. Empty values are dropped so they never blank a line.
                    foreach (var kv in words)
                        if (!string.IsNullOrEmpty(kv.Value))
                            dict[kv.Key] = kv.Value;
                }
                catch (System.Exception e)
                {
                        ModManagerPlugin.Log?.LogDebug($"Translations {file}: {e.Message}");
                }
                }

            // The whole dictionary is swapped in at once, and the memo is cleared because it holds
            // lines from the old language.
            _words = dict;
            Memo.Clear();
            ModManagerPlugin.Log?.LogInfo(Code == "en"
                ? "Mods menu language: English."
                : string.Format("Mods menu language: {0} ({1} phrases).", Code, dict.Count));
        }

        /// <summary>
        /// Translate one line.  Every word matches whole: a part-match would write
        /// in the wrong language instead of in none.  A line that is not one whole
        /// entry is simply not translated.
        /// </summary>
        public static string T(string text)
        {
            if (string.IsNullOrEmpty(text) || _words.Count == 0)
                return text;
            if (Memo.TryGetValue(text, out var done))
                return done;

            string found = null;
            if (_words.TryGetValue(text, out var plain))
                found = plain;
            else if (text.IndexOfAny("0123456789".ToCharArray()) >= 0)
            {
                // "9mm" and "50 rounds" are one word with a number inside.
                var nums = new List<string>();
                // Each run of digits becomes a numbered slot: "50 rounds" looks up "{0} rounds",
                // and "3 of 12" looks up "{0} of {1}".
                var key = Digits.Replace(text, m => { nums.Add(m.Value); return "{" + (nums.Count - 1) + "}"; });
                if (_words.TryGetValue(key, out var shape))
                {
                    found = shape;
                    for (var i = 0; i < nums.Count; i++)
                        found = found.Replace("{" + i + "}", nums[i]);
                }
            }

            // An untranslated line is memoized as itself, so failed lookups are not repeated every
            // frame.
            found = found ?? text;
            // Caps the memo so lines with changing numbers cannot grow it without bound.
            if (Memo.Count > 4000) Memo.Clear();
            Memo[text] = found;
            return found;
        }

        /// <summary>A tab or a button, translated.</summary>
        public static GUIContent C(string text) => new GUIContent(T(text));
    }
}
