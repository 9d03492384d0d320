using MelveVo.Plugin.Misc.FortnoxIntegration.Api;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

/// <summary>
/// An order item's article: matched in Fortnox (or created) before the upload, then set on its row
/// </summary>
public class FortnoxArticleCandidate
{
    public string ArticleNumber { get; set; }
    public string Description { get; set; }
    public string Type { get; set; }
    public decimal Vat { get; set; }
    public decimal SalesPrice { get; set; }
    public string Ean { get; set; }
    public string Unit { get; set; }
    public FortnoxInvoiceRow Row { get; set; }
}
