/*
 * Resolves the API key used for analysis in three tiers. A key saved locally through the secret
 * store always wins. Next comes a server key already cached in memory, and last a fresh fetch
 * through a delegate that program startup must assign before any call. The synchronous method does
 * the lookup and reports each failure in a message box, while the async wrapper retries it and
 * hands the key to a callback. The cached server key and the non-blocking gate are static, so
 * every caller in the process shares them.
 */
namespace PDFDokumenteAnalysieren
{
    using System;
    using System.Security.Cryptography;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    public static class AppState
    {
        /// <summary>
        /// One slot only; Wait(0) below never blocks, so a caller arriving while a fetch runs is
        /// turned away instead of queued.
        /// </summary>
        private static readonly SemaphoreSlim _keyGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Returns (ok, apiKey, error); while it is still null no server key can be fetched and the
        /// caller gets an error box.
        /// </summary>
        public static Func<(bool ok, string apiKey, string error)>? FetchNewApiKeyFunc { get; set; }
        /// <summary>
        /// Set only after a successful fetch, always with the trimmed key; nothing here writes it
        /// to disk.
        /// </summary>
        public static string? RuntimeServerApiKey { get; private set; }

        /// <summary>
        /// forceNewServerKey skips only the cached server key; a locally saved key is still
        /// returned first.
        /// </summary>
        public static bool TryGetApiKeyForAnalyze(IWin32Window owner, out string apiKey, bool forceNewServerKey = false)
        {
            apiKey = "";

            // 1) Wenn der Admin eine Key in Settings eingetragen hat -> immer nutzen
            var local = (Form1.SecretStore.LoadApiKey() ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(local))
            {
                apiKey = local;
                return true;
            }

            // 2) Wenn wir schon mal serverseitig einen Key geholt haben -> nutzen
            if (!forceNewServerKey && !string.IsNullOrWhiteSpace(RuntimeServerApiKey))
            {
                apiKey = RuntimeServerApiKey!;
                return true;
            }

            // 3) SERVER ist die Quelle (Vollversion) -> einmalig holen + im RAM halten
            if (FetchNewApiKeyFunc is null)
            {
                MessageBox.Show(owner, "API-Key Abruf ist nicht initialisiert (Lizenz/Programmstart).", "Fehler",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // optional: Doppelklick -> nicht zweimal holen
            if (!_keyGate.Wait(0))
            {
                MessageBox.Show(owner, "API-Key wird bereits vom Server geholt. Bitte kurz warten.", "Hinweis",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            try
            {
                var (ok, key, err) = FetchNewApiKeyFunc();

                key = (key ?? "").Trim();
                // A reported success with a blank key still counts as failure; the delegate's
                // error text is shown when present, otherwise a default message.
                if (!ok || string.IsNullOrWhiteSpace(key))
                {
                    MessageBox.Show(owner,
                        string.IsNullOrWhiteSpace(err) ? "Server hat keinen API-Key geliefert." : err,
                        "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                RuntimeServerApiKey = key; // nur im RAM
                apiKey = key;
                return true;
            }
            finally
            {
                // Released in finally so a throwing delegate cannot leave the gate held, which
                // would reject every later fetch.
                _keyGate.Release();
            }
        }
        public static string GetRuntimeServerKey() => RuntimeServerApiKey ?? "";

        public static async Task<bool> TryGetApiKeyForAnalyzeAsync(IWin32Window owner, bool forceNewServerKey, Func<string, Task> onKeyReceived, Action<string>? onError = null)
        {
            var local = (Form1.SecretStore.LoadApiKey() ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(local))
            {
                await onKeyReceived(local);
                return true;
            }

            // Three attempts; a wait follows only the first and second failures (400 ms, then 800
            // ms), none after the third, and each failed attempt has already shown its own message
            // box.
            int[] delays = new[] { 400, 800, 1500 };
            for (int attempt = 1; attempt <= delays.Length; attempt++)
            {
                if (TryGetApiKeyForAnalyze(owner, out var newKey, forceNewServerKey))
                {
                    await Task.Delay(150);
                    await onKeyReceived(newKey);
                    return true;
                }
                if (attempt < delays.Length)
                    await Task.Delay(delays[attempt - 1]);
            }

            // Reached only when all three attempts failed.
            onError?.Invoke("Server-Key konnte nicht stabil abgerufen werden.");
            return false;
        }
    }
}
