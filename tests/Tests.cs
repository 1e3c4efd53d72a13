/*
 * Runs xUnit tests across the pieces. PdfXmpMetadaten is started as a separate process on
 * generated PDFs. LicenseManager is tested against the server configured at LizenzServerUrl. The
 * settings dialog uses the current user's real secret store, auto mode uses the endpoint
 * configured at ChatGptUrl, and AppState's key rules are tested with a replaced fetch function.
 * Test PDFs are built with PdfPig's writer in fresh temporary folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ClLizenzNET;
using ClLizenzNET.Models;
using PDFDokumenteAnalysieren;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

// The parts share the user's secret store and AppState's cached key.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Tests
{
    private static string NewFolder()
    {
        // A GUID-named folder keeps runs apart; it is not deleted afterwards.
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string MakePdf(string dir, string name, string text)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // One A4 page with the text at 12 pt, so text extraction returns that text, e.g. "eins
        // zwei drei".
        builder.AddPage(PageSize.A4).AddText(text, 12, new PdfPoint(25, 700), font);
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    private static string RunPdfXmpMetadaten(params string[] args)
    {
        // Climbs four levels from the test output folder to the sibling project's Debug build,
        // which must be built beforehand.
        var dll = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../PdfXmpMetadaten/bin/Debug/net10.0/PdfXmpMetadaten.dll"));
        using var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true });
        // Reads standard output until the process closes it; the exit code is not checked.
        return process.StandardOutput.ReadToEnd();
    }

    [Fact]
    public void PdfXmpMetadaten_EmbedsXmpPacket()
    {
        var dir = NewFolder();
        var pdf = MakePdf(dir, "doc.pdf", "Hallo");
        var xmp = Path.Combine(dir, "meta.xmp");
        File.WriteAllText(xmp, "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><titel>Testtitel</titel></x:xmpmeta>");
        RunPdfXmpMetadaten(pdf, xmp);
        using var document = PdfDocument.Open(pdf);
        // Checks that the packet was stored as the document's XMP metadata and still holds the
        // title.
        Assert.True(document.TryGetXmpMetadata(out var metadata));
        Assert.Contains("Testtitel", metadata.GetXDocument().ToString());
    }

    [Fact]
    public void PdfXmpMetadaten_MissingXmpLeavesPdfUnchanged()
    {
        var dir = NewFolder();
        var pdf = MakePdf(dir, "doc.pdf", "Hallo");
        var before = File.ReadAllBytes(pdf);
        var missing = Path.Combine(dir, "fehlt.xmp");
        Assert.Contains($"Die Datei {missing} existiert nicht.", RunPdfXmpMetadaten(pdf, missing));
        // Byte equality shows that the PDF was not rewritten.
        Assert.Equal(before, File.ReadAllBytes(pdf));
    }

    [Fact]
    public void LicenseManager_StandInRefuses()
    {
        var manager = new LicenseManager();
        Result result = null;
        manager.OnResult += (sender, r) => result = r;
        var license = new License("LIZENZ", "1002", "1.0", true);
        // The configured server answers with Success false, and OnResult has already stored that
        // answer when BookLicense returns.
        Assert.False(manager.BookLicense(license, "user", "pc", Guid.NewGuid().ToString()));
        Assert.False(result.Success);
        Assert.Contains("keine Lizenz", result.Errortext);
        // The refusal carries no Key, so the parsed KeyResult has Key null.
        Assert.Null(manager.GetKey(license, "CHATGPT").Key);
        manager.FreeLicense(license, "user", "pc", "guid");
        manager.Close();
    }

    [Fact]
    public void Settings_SavesLicenseAndApiKey()
    {
        using var dlg = new frmSettings();
        // Shown first because Button.PerformClick only fires when the button can be selected,
        // which needs a visible form.
        dlg.Show();
        dlg.txtLicense.Text = "MEINE-LIZENZ";
        dlg.txtApiKey.Text = "sk-test";
        dlg.btnSave.PerformClick();
        // Reads the current user's real secret files under ApplicationData.
        Assert.Equal("MEINE-LIZENZ", Form1.SecretStore.LoadProgramNote());
        Assert.Equal("sk-test", Form1.SecretStore.LoadApiKey());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task RunAutoMode_WritesAnswerPerPdf(bool useVision)
    {
        Form1.SecretStore.SaveApiKey("sk-test");
        var dir = NewFolder();
        MakePdf(dir, "a.pdf", "eins zwei drei");
        MakePdf(dir, "b.pdf", "vier");
        var form = new Form1(new string[0]);
        // Creating the form can install a WinForms synchronization context on this thread;
        // clearing it lets the awaits continue without a message loop.
        SynchronizationContext.SetSynchronizationContext(null);
        await form.RunAutoModeAsync(dir, 42, "7", useVision);
        var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "Analyse.json"))).RootElement;
        Assert.Equal(42, json.GetProperty("VorgangsId").GetInt32());
        Assert.Equal("7", json.GetProperty("LoginId").GetString());
        var answers = json.GetProperty("Ergebnisse");
        Assert.Equal(2, answers.GetArrayLength());
        // The endpoint's reply is computed from the last message: the size in bytes for a file
        // part, or the word count and first line for text, e.g. "3 Wörter, erste Zeile: eins zwei
        // drei". answers[0] assumes a.pdf is listed before b.pdf.
        var expected = useVision ? $"Datei a.pdf: {new FileInfo(Path.Combine(dir, "a.pdf")).Length} Bytes" : "3 Wörter, erste Zeile: eins zwei drei";
        Assert.Equal(expected, answers[0].GetProperty("Antwort").GetString());
        if (useVision) return;
        File.WriteAllText(Path.Combine(dir, "c.pdf"), "kein PDF");
        // c.pdf is not a valid PDF, so opening it throws, and RunAutoModeAsync passes the
        // exception on.
        await Assert.ThrowsAnyAsync<Exception>(() => form.RunAutoModeAsync(dir, 42, "7", false));
    }

    [Fact]
    public void AppState_KeyRules()
    {
        var fetched = 0;
        // Each fetch increments the counter, so successive fetches return "server-1", then
        // "server-2".
        AppState.FetchNewApiKeyFunc = () => (true, "server-" + ++fetched, "");
        // Saving an empty value deletes the local key.
        Form1.SecretStore.SaveApiKey("");
        Assert.True(AppState.TryGetApiKeyForAnalyze(null, out var key, true));
        Assert.Equal("server-1", key);
        // Without forcing, the cached "server-1" is expected again and no fetch happens.
        Assert.True(AppState.TryGetApiKeyForAnalyze(null, out key));
        Assert.Equal("server-1", key);
        Assert.True(AppState.TryGetApiKeyForAnalyze(null, out key, true));
        Assert.Equal("server-2", key);
        Form1.SecretStore.SaveApiKey("lokal");
        // With a local key saved, even a forced request is expected to return it; the count of 2
        // confirms no third fetch.
        Assert.True(AppState.TryGetApiKeyForAnalyze(null, out key, true));
        Assert.Equal("lokal", key);
        Assert.Equal(2, fetched);
    }
}
