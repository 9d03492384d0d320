namespace MelveVo.Plugin.Misc.FortnoxIntegration;

/// <summary>
/// The plugin's message template: its name, and the subject and body saved for the Swedish languages
/// </summary>
public static class Messages
{
    public const string EmailTemplateName = FortnoxIntegrationDefaults.InvoiceEmailTemplateName;

    public const string EmailTemplateSubject = "%Store.Name%: faktura %Fortnox.InvoiceNumber% för order %Order.OrderNumber%";

    public const string EmailTemplateBody =
        "<p>Hej,</p>" +
        "<p>Här kommer fakturan %Fortnox.InvoiceNumber% för din order %Order.OrderNumber%.</p>" +
        "<p>Att betala: %Fortnox.InvoiceTotal%<br />Förfallodag: %Fortnox.InvoiceDueDate%<br />OCR: %Fortnox.InvoiceOcr%</p>" +
        "<p>%Store.Name%</p>";
}
