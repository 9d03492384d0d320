using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

/// <summary>
/// The outcome of uploading one order to Fortnox
/// </summary>
public class FortnoxUploadResult
{
    public enum UploadOutcome
    {
        Uploaded,
        UploadedWithWarnings,
        AlreadyUploaded,
        Skipped,
        Failed
    }

    public UploadOutcome Outcome { get; set; }
    public string InvoiceNumber { get; set; }
    public string FortnoxOrderNumber { get; set; }
    public string InvoiceStatus { get; set; }
    public decimal InvoiceTotal { get; set; }
    public string CustomerNumber { get; set; }
    public string Warnings { get; set; }
    public string ErrorMessage { get; set; }
    public string ErrorDetails { get; set; }
    public FortnoxLogType FailedStep { get; set; }
    public string Sku { get; set; }
    public bool Retryable { get; set; }

    /// <summary>
    /// The connection failed: the rest of the run stops
    /// </summary>
    public bool StopRun { get; set; }
}
