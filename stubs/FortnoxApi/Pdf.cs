// Stand-in for the Fortnox API: renders an invoice or order as a small, valid PDF document (Courier text, one or more A4 pages).
using System.Globalization;
using System.Text;

namespace FortnoxApi;

public static class PdfRenderer
{
    private const int LinesPerPage = 62;

    public static byte[] Render(FortnoxStore store, SalesDocument document, string title)
    {
        var company = store.Options.Company;
        var invoice = document as Invoice;
        string Money(decimal? value) => (value ?? 0).ToString("N2", CultureInfo.GetCultureInfo("sv-SE")).Replace('\u00A0', ' ');
        var lines = new List<string>
        {
            $"{title} {document.DocumentNumber}",
            $"{company.CompanyName}  Org.nr {company.OrganizationNumber}  Momsreg.nr {company.VATNumber}",
            $"{company.Address}, {company.ZipCode} {company.City}",
            "",
            invoice is not null
                ? $"Fakturadatum {invoice.InvoiceDate}   Förfallodatum {invoice.DueDate}   OCR {invoice.OCR}"
                : $"Orderdatum {document.Date}   Leveransdatum {document.DeliveryDate}",
            $"Kundnummer {document.CustomerNumber}   Betalningsvillkor {document.TermsOfPayment}   Valuta {document.Currency}",
            invoice?.CreditInvoiceReference is { } reference ? (invoice.Credit == true ? $"Krediterar faktura {reference}" : $"Krediterad genom faktura {reference}") : null,
            "",
            document.CustomerName,
            document.Address1,
            document.Address2,
            $"{document.ZipCode} {document.City}".Trim(),
            "",
            document.YourReference is null ? null : "Er referens: " + document.YourReference,
            document.YourOrderNumber is null ? null : "Ert ordernummer: " + document.YourOrderNumber,
            "",
            $"{"Artikel",-12} {"Benämning",-34} {"Antal",8} {"Enh",-4} {"À-pris",11} {"Moms",4} {"Belopp",12}",
            new string('-', 91)
        };
        foreach (var row in document.Rows ?? [])
        {
            var description = row.Description ?? "";
            lines.Add(row.Price is null
                ? $"{"",-12} {description}"
                : $"{Cut(row.ArticleNumber, 12),-12} {Cut(description, 34),-34} {row.DeliveredQuantity,8} {Cut(row.Unit, 4),-4} {Money(row.Price),11} {row.VAT,3}% {Money(row.Total),12}");
        }
        lines.Add(new string('-', 91));
        lines.Add($"{"Netto",-20} {Money(document.Net),14}");
        lines.Add($"{"Moms",-20} {Money(document.TotalVAT),14}");
        if (document.RoundOff is not null and not 0)
            lines.Add($"{"Öresavrundning",-20} {Money(document.RoundOff),14}");
        lines.Add($"{(invoice is null ? "Summa" : "Att betala"),-20} {Money(invoice?.TotalToPay ?? document.Total),14} {document.Currency}");
        if (invoice is not null)
            lines.Add($"{"Saldo",-20} {Money(invoice.Balance),14} {document.Currency}");
        if (!string.IsNullOrWhiteSpace(document.Remarks))
            lines.AddRange(["", .. document.Remarks.Split('\n').Select(line => line.TrimEnd('\r'))]);

        return Write(lines.Where(line => line is not null).ToList());
    }

    private static string Cut(string text, int length) => text is null ? "" : text.Length <= length ? text : text[..length];

    /// <summary>Writes the lines as a PDF 1.4 file: catalog, page tree, font, one page and one content stream per page, xref table.</summary>
    private static byte[] Write(List<string> lines)
    {
        var pages = lines.Chunk(LinesPerPage).ToList();
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(' ', pages.Select((_, index) => $"{4 + index * 2} 0 R"))}] /Count {pages.Count} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>"
        };
        foreach (var (page, index) in pages.Select((page, index) => (page, index)))
        {
            var content = new StringBuilder("BT /F1 8 Tf 11 TL 40 805 Td\n");
            foreach (var (line, number) in page.Select((line, number) => (line, number)))
                content.Append(index == 0 && number == 0 ? $"/F1 14 Tf ({Escape(line)}) Tj /F1 8 Tf T* T*\n" : $"({Escape(line)}) Tj T*\n");
            content.Append("ET");
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {5 + index * 2} 0 R >>");
            objects.Add($"<< /Length {Encoding.Latin1.GetByteCount(content.ToString())} >>\nstream\n{content}\nendstream");
        }

        var output = new MemoryStream();
        void Put(string text)
        {
            var bytes = Encoding.Latin1.GetBytes(text);
            output.Write(bytes);
        }
        Put("%PDF-1.4\n%\u00E2\u00E3\u00CF\u00D3\n");
        var offsets = new List<long>();
        for (var i = 0; i < objects.Count; i++)
        {
            offsets.Add(output.Position);
            Put($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = output.Position;
        Put($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            Put($"{offset:D10} 00000 n \n");
        Put($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return output.ToArray();
    }

    /// <summary>PDF string literal in WinAnsi (Latin-1 range); other characters become '?'.</summary>
    private static string Escape(string text) =>
        new string(text.Select(c => c > '\u00FF' ? '?' : c).ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
}
