/*
 * Persists the program's settings under a per-user folder in ApplicationData: a JSON config
 * holding a map of user GUIDs, and two secret strings. ConfigService builds the paths and writes
 * files, creating the folder first. SecretStore encrypts each secret with DPAPI for the current
 * user before writing it through ConfigService.Write, and decrypts it on load.
 */
namespace PDFDokumenteAnalysieren
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.Json;

    public partial class Form1
    {
        public class AppConfig
        {
            /// <summary>
            /// Nullable despite the initializer, because a config file containing "UserGuids": null
            /// sets it to null.
            /// </summary>
            public Dictionary<string, string>? UserGuids { get; set; } = new Dictionary<string, string>();
        }

        // The config (JSON) and the secrets are kept in the program's own folder under ApplicationData.
        public static class ConfigService
        {
            /// <summary>
            /// For example, PathOf("config.json") gives the ApplicationData folder, then
            /// PDFDokumenteAnalysieren, then config.json.
            /// </summary>
            internal static string PathOf(string name) =>
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PDFDokumenteAnalysieren", name);

            /// <summary>
            /// A missing file gives a fresh config; malformed JSON throws JsonException, and a file
            /// holding just null returns null despite the null-forgiving operator.
            /// </summary>
            public static AppConfig Load() =>
                File.Exists(PathOf("config.json")) ? JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(PathOf("config.json")))! : new AppConfig();

            /// <summary>
            /// Each save rewrites the whole file.
            /// </summary>
            public static void Save(AppConfig cfg) => Write("config.json", Encoding.UTF8.GetBytes(JsonSerializer.Serialize(cfg)));

            internal static void Write(string name, byte[] data)
            {
                // Needed before the first write, when the folder does not exist yet; it does
                // nothing if the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(PathOf(name)));
                File.WriteAllBytes(PathOf(name), data);
            }
        }

        // Secrets are protected for the current user; an empty value removes one.
        public static class SecretStore
        {
            public static string? LoadProgramNote() => Load("programnote.bin");
            public static string? LoadApiKey() => Load("apikey.bin");
            public static void SaveProgramNote(string? value) => Save("programnote.bin", value);
            public static void SaveApiKey(string? value) => Save("apikey.bin", value);

            /// <summary>
            /// Returns null when the file is missing; Unprotect throws CryptographicException for
            /// data protected by another user or altered on disk.
            /// </summary>
            private static string? Load(string name) => File.Exists(ConfigService.PathOf(name))
                ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(ConfigService.PathOf(name)), null, DataProtectionScope.CurrentUser))
                : null;

            private static void Save(string name, string? value)
            {
                // Null, empty or whitespace-only input deletes the file; File.Delete ignores a
                // missing file but throws DirectoryNotFoundException if the folder was never
                // created. Other values are trimmed first, so " sk-1 " is stored as "sk-1".
                if (string.IsNullOrWhiteSpace(value)) File.Delete(ConfigService.PathOf(name));
                else ConfigService.Write(name, ProtectedData.Protect(Encoding.UTF8.GetBytes(value!.Trim()), null, DataProtectionScope.CurrentUser));
            }
        }
    }
}
