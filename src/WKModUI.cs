using System;
using System.Collections.Generic;
using System.IO;

namespace WKModUI
{
    /// <summary>
    /// One language choice shared by every plug-in that connects to it. Until the player picks a
    /// language with the toggle, it follows the game's language.
    /// </summary>
    public static class SharedLanguage
    {
        sealed class Client
        {
            internal string id; internal Action<string> changed; internal Func<bool> open; internal Action<string> log;
        }
        static readonly List<Client> clients = new List<Client>();
        static string automatic = "en";
        // "ru" or "en" once the player has chosen; null while the language is automatic.
        internal static string chosen;

        public static string Current => chosen ?? automatic;
        public static string Label => Current == "ru" ? "RU" : "EN";

        /// <summary>
        /// Registers a plug-in, replacing an earlier registration under the same id, and loads the
        /// saved choice through openConfig. preferred, when given, stands in for the game language.
        /// </summary>
        public static void Connect(string id, Action<string> changed, Func<bool> open, string gameLanguage, string preferred, Action openConfig, Action<string> log)
        {
            Disconnect(id);
            var client = new Client { id = id, changed = changed, open = open, log = log };
            clients.Add(client);
            automatic = Code(preferred ?? gameLanguage);
            try { openConfig?.Invoke(); } catch (Exception e) { log?.Invoke("Language config unavailable: " + e.Message); }
        }

        public static void Disconnect(string id) => clients.RemoveAll(c => c.id == id);

        /// <summary>
        /// The first connected plug-in with an open panel draws the toggle, so two open panels
        /// never show two buttons.
        /// </summary>
        public static bool OwnsButton(string id)
        {
            foreach (var c in clients) if (c.open == null || c.open()) return c.id == id;
            return false;
        }

        public static void Toggle()
        {
            chosen = Current == "ru" ? "en" : "ru";
            string error = SharedLanguageConfig.Save();
            if (error != null) foreach (var c in clients) c.log?.Invoke(error);
            Changed();
        }

        /// <summary>Takes the game's language, a Steam name such as "russian" or a code such as "en".</summary>
        public static void Automatic(string id, string gameLanguage)
        {
            string before = Current;
            automatic = Code(gameLanguage);
            if (Current != before) Changed();
        }

        static string Code(string language)
        {
            language = (language ?? "").Trim().ToLowerInvariant();
            return language == "russian" || language.StartsWith("ru", StringComparison.Ordinal) ? "ru" : "en";
        }

        static void Changed() { foreach (var c in clients.ToArray()) c.changed?.Invoke(Current); }
    }

    /// <summary>
    /// Keeps the player's language choice in WKModUI.Language.cfg in the config folder, as a line
    /// "Language = ru" or "Language = en"; "Automatic" or no file leaves it to the game.
    /// </summary>
    public static class SharedLanguageConfig
    {
        static string file;

        public static void Open(string path)
        {
            file = Path.Combine(path, "WKModUI.Language.cfg");
            SharedLanguage.chosen = null;
            if (!File.Exists(file)) return;
            foreach (var line in File.ReadAllLines(file))
            {
                var parts = line.Split('=');
                if (parts.Length != 2 || parts[0].Trim() != "Language") continue;
                var value = parts[1].Trim().ToLowerInvariant();
                if (value == "ru" || value == "en") SharedLanguage.chosen = value;
            }
        }

        /// <summary>Writes the choice; returns an error message, or null on success.</summary>
        internal static string Save()
        {
            if (file == null) return null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "Language = " + (SharedLanguage.chosen ?? "Automatic") + Environment.NewLine);
                return null;
            }
            catch (Exception e) { return "Language choice not saved: " + e.Message; }
        }
    }
}
