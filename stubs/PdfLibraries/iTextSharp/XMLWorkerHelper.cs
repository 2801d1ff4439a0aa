// Stand-in for iTextSharp's XML worker, which no registry serves: hands the HTML to the HTML parser
// of iTextSharp.LGPLv2.Core, which Application's PdfService uses for its last conversion.
using iTextSharp.text;
using iTextSharp.text.html.simpleparser;
using iTextSharp.text.pdf;

namespace iTextSharp.tool.xml;

public class XMLWorkerHelper
{
    private static readonly XMLWorkerHelper Instance = new();

    public static XMLWorkerHelper GetInstance() => Instance;

    /// <summary>
    /// Adds the HTML's content to the open document that the writer writes.
    /// </summary>
    public void ParseXHtml(PdfWriter writer, Document document, TextReader reader)
    {
        new HtmlWorker(document).Parse(reader);
    }
}
