/*
 * Replaces a PDF's XMP metadata with metadata read from an XMP file, then saves the result over
 * the original PDF. Both paths come from the command line; if either file is missing, a message is
 * printed and nothing is written.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DevExpress.Pdf;
using DevExpress.Pdf.Xmp;

internal class Program
{
    private static async Task Main(string[] args)
    {
        // The first argument is the PDF path and the second is the XMP path.
        if (args.Length != 2)
        {
            Console.WriteLine("Verwendung: PdfXmpMetadaten <PDF-Pfad> <XMP-Pfad>");
            return;
        }

        string pdfPath = args[0];
        string xmpPath = args[1];

        if (!File.Exists(pdfPath))
        {
            Console.WriteLine("Die Datei {0} existiert nicht.", args[0]);
            return;
        }

        if (!File.Exists(xmpPath))
        {
            Console.WriteLine("Die Datei {0} existiert nicht.", args[1]);
            return;
        }

        using (PdfDocumentProcessor processor = new PdfDocumentProcessor())
        {
            processor.LoadDocument(pdfPath);
            PdfDocument document = processor.Document;

            await using (FileStream stream = new FileStream(xmpPath, FileMode.Open, FileAccess.Read))
            {
                // If parsing returns null, an empty XmpDocument is set instead.
                XmpDocument metadata = XmpDocument.FromStream(stream) ?? new XmpDocument();
                document.SetMetadata(metadata);
                // This saves to the path the document was loaded from, so the input file is
                // overwritten.
                processor.SaveDocument(pdfPath);
                Environment.Exit(0);
            }
        }
    }
}
