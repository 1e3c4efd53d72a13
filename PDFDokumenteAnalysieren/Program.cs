/*
 * Starts the application by loading the config, deriving a per-user device GUID, booking a license
 * and wiring the server API-key fetch into AppState before any analysis can run. It then either
 * processes one folder without a visible window when -auto is passed, or runs the main window.
 * Both paths free the booked license and close the manager when they finish. If booking fails, it
 * shows an error, opens the settings dialog and exits without calling FreeLicense.
 */
using ClLizenzNET;
using ClLizenzNET.Models;

namespace PDFDokumenteAnalysieren
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Principal;
    using System.Windows.Forms;

    internal class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            ApplicationConfiguration.Initialize();

            // ---------------------------------------------------------
            // 1. Config laden
            // ---------------------------------------------------------
            var cfg = Form1.ConfigService.Load();
            // Ensures the map exists before the lookup and write below.
            if (cfg.UserGuids == null) cfg.UserGuids = new Dictionary<string, string>();
            string? sid; try { sid = WindowsIdentity.GetCurrent()?.User?.Value; } catch (NotImplementedException) { sid = null; }
            var user = Environment.UserName;
            var comp = Environment.MachineName;

            var deviceKey = !string.IsNullOrWhiteSpace(sid)
                ? $"sid:{sid}"
                : $"{comp}\\{user}";

            // A GUID is created once per device key and saved, so later starts by the same account
            // on the same machine reuse it for booking and freeing the license.
            if (!cfg.UserGuids.TryGetValue(deviceKey, out var guid) || string.IsNullOrWhiteSpace(guid))
            {
                guid = Guid.NewGuid().ToString();
                cfg.UserGuids[deviceKey] = guid;
                Form1.ConfigService.Save(cfg);
            }
            var licenseManager = new LicenseManager();
            licenseManager.OnResult += (sender, result) =>
            {
                Console.WriteLine($"Erfolg: {result.Success}, Fehler: {result.Errortext}");
            };
            // The license text is read from the secret store's program note and may be null.
            var personalLicense = Form1.SecretStore.LoadProgramNote()?.Trim();

            var license = new License(personalLicense, "1002", "1.0", true);
            bool data = licenseManager.BookLicense(license, user, comp, guid);
            Console.WriteLine($"License Booked: {data}");
            // Assigned after booking but before the failure check, so every path that continues
            // has the delegate set; exceptions from the key request become a failed tuple carrying
            // the exception message, which AppState then shows.
            AppState.FetchNewApiKeyFunc = () =>
            {
                try
                {
                    var resp = licenseManager.GetKey(license, "CHATGPT");
                    var key = (resp?.Key ?? "").Trim();
                    return string.IsNullOrWhiteSpace(key)
                        ? (false, "", "Server hat keinen API-Key geliefert.")
                        : (true, key, "");
                }
                catch (Exception ex)
                {
                    return (false, "", ex.Message);
                }
            };
            // On failure the settings dialog is shown modally, then the manager is closed and Main
            // returns.
            if (data == false)
            {
                MessageBox.Show($"Es ist keine freie Lizenz verfügbar.\nKeine Lizenz vorhanden.\nMaximale Anzahl gleichzeitiger Benutzer erreicht.", "Lizenzfehler",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                using var dlg = new frmSettings(); dlg.ShowDialog(); 
                licenseManager.Close();
                return;
            }
            else
            {
                // License details are only written to the console.
                var keyResult = licenseManager.GetLicense(license);
                if (keyResult != null)
                {

                    Console.WriteLine("License Details:");
                    foreach (var item in keyResult)
                    {
                        Console.WriteLine(item.ToString());
                    }
                }
            }




            // ---------------------------------------------------------
            // 2. AUTOMODUS PRÜFEN (Kommandozeile)
            // ---------------------------------------------------------
            if (args.Contains("-auto"))
            {
                // Any argument equal to -vision selects the vision method; otherwise the text
                // method runs.
                bool useVision = args.Contains("-vision");

                // The folder is the first argument not starting with '-' that names an existing
                // directory; a path that does not exist leaves this empty and fails the check
                // below.
                string dir = args.FirstOrDefault(a => !a.StartsWith("-") && Directory.Exists(a)) ?? "";

                // The IDs are taken by position from the end of the list. For "-auto -text C:\in
                // 42 7" (5 args), VorgangsId is "42" and FunktionsId is "7". With only 4 args,
                // VorgangsId is the last one and FunktionsId falls back to "1".
                string vorgangsId = args.Length >= 4 ? args[args.Length - (args.Length >= 5 ? 2 : 1)] : "";
                string funktionsId = args.Length >= 5 ? args[args.Length - 1] : "1";

                // Only the folder and a numeric VorgangsId are required; funktionsId is passed on
                // unchecked. On failure the license is freed and the exit code is 1.
                if (string.IsNullOrWhiteSpace(dir) || !int.TryParse(vorgangsId, out _))
                {
                    Console.WriteLine("Ungültige Argumente. Erwartet: -auto -vision|-text \"Pfad\" VorgangsId LoginId");
                    Environment.ExitCode = 1;
                    licenseManager.FreeLicense(license, user, comp, guid);
                    licenseManager.Close();
                    return;
                }

                Console.WriteLine("[AUTO] Starte | Methode: " + (useVision ? "Vision" : "Text") + " | Ordner: " + dir);

                try
                {
                    // The form is created but never shown; reading Handle forces its window handle
                    // to exist. Clearing the synchronization context lets awaits inside the auto
                    // run resume on thread-pool threads, so blocking on GetResult here does not
                    // leave the run waiting for this same thread.
                    var frm = new Form1(args);
                    _ = frm.Handle;
                    System.Threading.SynchronizationContext.SetSynchronizationContext(null);
                    frm.RunAutoModeAsync(dir, int.Parse(vorgangsId), funktionsId, useVision).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    // Any error ends the run with exit code 1; the finally block frees the license
                    // either way.
                    Console.WriteLine("[AUTO] Fehler: " + ex.Message);
                    Environment.ExitCode = 1;
                }
                finally
                {
                    licenseManager.FreeLicense(license, user, comp, guid);
                    licenseManager.Close();
                }
            }
            // ---------------------------------------------------------
            // 3. NORMALER START
            // ---------------------------------------------------------
            else
            {
                // Also closes the manager on application exit; any exception there is swallowed.
                Application.ApplicationExit += (_, __) =>
                {
                    try { licenseManager.Close(); } catch { }
                };
                try
                {
                    Application.Run(new Form1(args));
                }
                finally
                {
                    // Runs once the main window closes or Run throws.
                    licenseManager.FreeLicense(license, user, comp, guid);
                    licenseManager.Close();
                }
            }
        }
    }
}
