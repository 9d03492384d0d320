namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

/// <summary>
/// The summary of one export run: counts per job and the errors that stopped a store's run
/// </summary>
public class FortnoxRunResult
{
    public IList<string> Errors { get; set; } = new List<string>();
    public bool IsBusy { get; set; }
    public int Processed { get; set; }
    public int Succeeded { get; set; }
    public int Failed { get; set; }
    public int Skipped { get; set; }
    public int DocumentsSent { get; set; }
    public int PaymentsRegistered { get; set; }
    public int RefundsCreated { get; set; }
    public int RefundsFailed { get; set; }
    public int OrdersMarkedPaid { get; set; }
}
