// Stand-in for DevExpress.Pdf (commercial, not served here): only the members that PdfXmpMetadaten
// calls. The PDF work is handed on to PdfSharpCore.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using DevExpress.Pdf.Xmp;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;

namespace DevExpress.Pdf
{
    public class PdfDocumentProcessor : IDisposable
    {
        public PdfDocument Document { get; private set; } = null!;

        public void LoadDocument(string path) => Document = new PdfDocument(PdfReader.Open(path, PdfDocumentOpenMode.Modify));

        public void SaveDocument(string path) => Document.Pdf.Save(path);

        public void Dispose() => Document?.Pdf.Dispose();
    }

    public class PdfDocument
    {
        internal readonly PdfSharpCore.Pdf.PdfDocument Pdf;

        internal PdfDocument(PdfSharpCore.Pdf.PdfDocument pdf) => Pdf = pdf;

        // The XMP packet becomes the catalog's /Metadata stream.
        public void SetMetadata(XmpDocument metadata)
        {
            var stream = new PdfDictionary(Pdf);
            stream.Elements["/Type"] = new PdfName("/Metadata");
            stream.Elements["/Subtype"] = new PdfName("/XML");
            stream.CreateStream(metadata.ToBytes());
            Pdf.Internals.AddObject(stream);
            Pdf.Internals.Catalog.Elements["/Metadata"] = stream.Reference;
        }
    }
}

namespace DevExpress.Pdf.Xmp
{
    public class XmpDocument
    {
        private static readonly XNamespace X = "adobe:ns:meta/";
        private XElement root = new XElement(X + "xmpmeta", new XAttribute(XNamespace.Xmlns + "x", X));

        // Null when the stream holds no x:xmpmeta element.
        public static XmpDocument? FromStream(Stream stream)
        {
            try
            {
                var meta = XDocument.Load(stream).Descendants(X + "xmpmeta").FirstOrDefault();
                return meta == null ? null : new XmpDocument { root = meta };
            }
            catch (XmlException)
            {
                return null;
            }
        }

        internal byte[] ToBytes() => Encoding.UTF8.GetBytes("<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>"
            + root.ToString(SaveOptions.DisableFormatting) + "<?xpacket end=\"w\"?>");
    }
}
