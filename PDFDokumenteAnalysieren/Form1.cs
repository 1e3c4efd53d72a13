/*
 * A WinForms window that sends each PDF of a folder to a chat-completions endpoint and shows the
 * answers. An automatic mode does the same and writes the answers to a JSON file. Both paths first
 * obtain the API key through AppState, then process the *.pdf files one after another with
 * AnalyzePdfAsync. AnalyzePdfAsync builds the request from the PDF's extracted text (PdfPig) or
 * from the base64-encoded file, sends it with the key as a bearer token and returns the first
 * choice's text. The Einstellungen button opens frmSettings to edit the stored licence and key.
 */
namespace PDFDokumenteAnalysieren
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Text.Json;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using UglyToad.PdfPig;

    public partial class Form1 : Form
    {
        /// <summary>
        /// Sent as the model field of every request body.
        /// </summary>
        private const string Model = "gpt-4o";
        /// <summary>
        /// Sent as the system message ahead of the user message that carries the PDF.
        /// </summary>
        private const string Prompt = "Analysiere das folgende PDF-Dokument und fasse seinen Inhalt kurz zusammen.";
        /// <summary>
        /// One client for all requests; it has no default headers, so the bearer token is set on
        /// each request.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        internal readonly TextBox txtFolder = new TextBox { Dock = DockStyle.Top };
        internal readonly RadioButton rbText = new RadioButton { Text = "Text", Checked = true, AutoSize = true };
        /// <summary>
        /// Both radio buttons sit in the same panel, so they exclude each other; only
        /// rbVision.Checked is read.
        /// </summary>
        internal readonly RadioButton rbVision = new RadioButton { Text = "Vision", AutoSize = true };
        internal readonly TextBox txtResult = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both };

        public Form1(string[] args)
        {
            Text = "PDF-Dokumente analysieren";
            ClientSize = new System.Drawing.Size(700, 400);
            Button NewButton(string text, EventHandler click)
            {
                var button = new Button { Text = text, AutoSize = true };
                button.Click += click;
                return button;
            }
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            bar.Controls.AddRange(new Control[]
            {
                NewButton("Ordner wählen...", (s, e) =>
                {
                    using var dlg = new FolderBrowserDialog();
                    if (dlg.ShowDialog(this) == DialogResult.OK) txtFolder.Text = dlg.SelectedPath;
                }),
                rbText, rbVision,
                NewButton("Analysieren", async (s, e) => await AnalyzeFolderAsync()),
                NewButton("Einstellungen", (s, e) => { using var dlg = new frmSettings(); dlg.ShowDialog(this); }),
            });
            // Docked controls are laid out from the last added: bar goes at the top, txtFolder
            // below it, and txtResult, added first, fills the rest.
            Controls.AddRange(new Control[] { txtResult, txtFolder, bar });
        }

        // The window: every PDF of the chosen folder, its answer shown below.
        private async Task AnalyzeFolderAsync()
        {
            // Without a key it returns before clearing, so earlier results stay visible.
            if (!AppState.TryGetApiKeyForAnalyze(this, out var apiKey)) return;
            txtResult.Clear();
            try
            {
                // Files are awaited one at a time in the order GetFiles returns them. An empty or
                // invalid folder path throws inside the try. A failing file stops the loop, but
                // the answers already appended stay.
                foreach (var file in Directory.GetFiles(txtFolder.Text, "*.pdf"))
                    txtResult.AppendText($"{Path.GetFileName(file)}:\r\n{await AnalyzePdfAsync(file, rbVision.Checked, apiKey)}\r\n\r\n");
            }
            catch (Exception ex)
            {
                txtResult.AppendText("Fehler: " + ex.Message);
            }
        }

        // Automatic mode: every PDF of dir, the answers written into one JSON file in dir.
        public async Task RunAutoModeAsync(string dir, int vorgangsId, string funktionsId, bool useVision)
        {
            var apiKey = "";
            // The callback stores the key it is handed in the local variable, and messages go to
            // the console; without a key nothing is analysed or written.
            if (!await AppState.TryGetApiKeyForAnalyzeAsync(this, false, key => { apiKey = key; return Task.CompletedTask; }, Console.WriteLine))
                return;
            var answers = new List<object>();
            foreach (var file in Directory.GetFiles(dir, "*.pdf"))
            {
                Console.WriteLine("[AUTO] Analysiere " + Path.GetFileName(file));
                // There is no catch here, so one failing PDF aborts the run and Analyse.json is
                // not written.
                answers.Add(new { Datei = Path.GetFileName(file), Antwort = await AnalyzePdfAsync(file, useVision, apiKey) });
            }
            // Overwritten on each run; its .json extension keeps it out of the *.pdf scan.
            var path = Path.Combine(dir, "Analyse.json");
            // Produces e.g.
            // {"VorgangsId":42,"LoginId":"7","Ergebnisse":[{"Datei":"a.pdf","Antwort":"..."}]};
            // funktionsId is written under LoginId.
            File.WriteAllText(path, JsonSerializer.Serialize(new { VorgangsId = vorgangsId, LoginId = funktionsId, Ergebnisse = answers }));
            Console.WriteLine("[AUTO] Ergebnis: " + path);
        }

        // One chat-completions request a PDF: its extracted text, or (Vision) the PDF itself as a file part.
        internal static async Task<string> AnalyzePdfAsync(string path, bool useVision, string apiKey)
        {
            // Declared as object, so the serializer writes its runtime type: a JSON string for
            // text, or an array of parts for Vision.
            object content;
            if (useVision)
            {
                // The whole file is read into memory and grows by a third as base64, e.g. 3000
                // bytes become 4000 characters.
                var data = "data:application/pdf;base64," + Convert.ToBase64String(File.ReadAllBytes(path));
                content = new[] { new { type = "file", file = new { filename = Path.GetFileName(path), file_data = data } } };
            }
            else
            {
                // Disposed at the end of the else block; the pages' text is joined with "\n", so a
                // PDF with no text layer sends an empty string.
                using var pdf = PdfDocument.Open(path);
                content = string.Join("\n", pdf.GetPages().Select(page => page.Text));
            }
            // The lowercase property names of the anonymous types become the JSON names directly,
            // since no naming policy is set.
            var body = JsonSerializer.Serialize(new { model = Model, messages = new object[] { new { role = "system", content = Prompt }, new { role = "user", content } } });
            using var request = new HttpRequestMessage(HttpMethod.Post, ConfigurationManager.AppSettings["ChatGptUrl"])
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            using var response = await Http.SendAsync(request);
            // A non-success status throws HttpRequestException before the body is parsed.
            response.EnsureSuccessStatusCode();
            using var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // A missing choices, message or content property throws KeyNotFoundException; a JSON
            // null content returns "".
            return answer.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "";
        }
    }
}
