using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

/// <summary>
/// The Fortnox document built from an order (an invoice, or an order when the settings ask for orders)
/// with what the upload needs besides it
/// </summary>
public class FortnoxInvoiceDraft
{
    public string Language { get; set; }
    public string CurrencyCode { get; set; }
    public string VatType { get; set; }
    public string CountryCode { get; set; }
    public bool RequiresPerCustomer { get; set; }
    public string CustomerEmail { get; set; }
    public decimal ExpectedTotal { get; set; }

    public FortnoxInvoice Invoice { get; set; }
    public FortnoxOrder Order { get; set; }
    public List<FortnoxArticleCandidate> ArticleCandidates { get; set; } = new();
    public List<string> Warnings { get; set; } = new();

    public string Error { get; set; }
    public FortnoxLogType FailedStep { get; set; } = FortnoxLogType.OrderUpload;
    public bool Retryable { get; set; }
    public string Sku { get; set; }

    public void SetCustomerNumber(string customerNumber)
    {
        if (Invoice is not null)
            Invoice.CustomerNumber = customerNumber;
        if (Order is not null)
            Order.CustomerNumber = customerNumber;
    }
}
