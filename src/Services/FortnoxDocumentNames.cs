namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

/// <summary>
/// Query filter names of the Fortnox document lists
/// </summary>
public static class FortnoxFilter
{
    public const string ExternalInvoiceReference1 = "externalinvoicereference1";
}

/// <summary>
/// The invoice states kept on a sync record, as FortnoxIntegrationService.GetInvoiceStatus names them
/// </summary>
public static class FortnoxInvoiceStatus
{
    public const string Unbooked = "Unbooked";
    public const string Booked = "Booked";
    public const string Cancelled = "Cancelled";

    /// <summary>
    /// A Fortnox order not yet turned into an invoice
    /// </summary>
    public const string Pending = "Not cancelled";
}

/// <summary>
/// Helpers for the PDF documents kept from Fortnox
/// </summary>
public static class FortnoxPdf
{
    public static string GetContentType(string fileName)
    {
        return string.Equals(Path.GetExtension(fileName), ".pdf", StringComparison.InvariantCultureIgnoreCase)
            ? FortnoxIntegrationDefaults.PdfContentType
            : FortnoxIntegrationDefaults.OctetStreamContentType;
    }
}
