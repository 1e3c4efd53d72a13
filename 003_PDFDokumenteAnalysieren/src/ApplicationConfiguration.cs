namespace PDFDokumenteAnalysieren
{
    using System.Windows.Forms;

    // net48 has no generated ApplicationConfiguration; this does what net48 has of it.
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
