namespace PDFDokumenteAnalysieren
{
    // net48 has no generated ApplicationConfiguration. What net48 has of it (visual styles,
    // text rendering) Main already sets just before the call, so nothing is left to do here.
    internal static class ApplicationConfiguration
    {
        public static void Initialize() { }
    }
}
