/*
 * Supplies the fixed texts written onto Fortnox documents, such as row labels, remarks and invoice
 * notes, and formats them with a culture that matches the language. Callers pass a key constant
 * and a language. Get looks the key up case-insensitively and picks the Swedish or English
 * variant, and Format fills its placeholders. Null, blank or Swedish-prefixed language codes count
 * as Swedish, so Swedish is the default.
 */
using System.Globalization;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

public static class FortnoxDocumentTexts
{
    public const string Shipping = "Shipping";
    public const string PaymentFee = "PaymentFee";
    public const string CheckoutAttributes = "CheckoutAttributes";
    public const string Discount = "Discount";
    public const string OrderDiscount = "OrderDiscount";
    public const string GiftCard = "GiftCard";
    public const string RewardPoints = "RewardPoints";
    public const string Rounding = "Rounding";
    public const string ArticleNumber = "ArticleNumber";
    public const string Refund = "Refund";
    public const string CreditRemarks = "CreditRemarks";
    public const string CancellationRemarks = "CancellationRemarks";
    public const string InvoiceNote = "InvoiceNote";
    public const string CollectiveCustomer = "CollectiveCustomer";

    /// <summary>
    /// The Swedish and English strings in this table are identical, so only number and culture
    /// formatting vary by language. In the remarks texts {0} is the invoice and {1} the order, so
    /// callers pass the invoice first.
    /// </summary>
    private static readonly Dictionary<string, (string SwedishText, string EnglishText)> Texts = new(StringComparer.InvariantCultureIgnoreCase)
    {
        [Shipping] = ("Shipping", "Shipping"),
        [PaymentFee] = ("Payment fee", "Payment fee"),
        [CheckoutAttributes] = ("Additional options", "Additional options"),
        [Discount] = ("nopCommerce discount", "nopCommerce discount"),
        [OrderDiscount] = ("nopCommerce order discount", "nopCommerce order discount"),
        [GiftCard] = ("nopCommerce gift card", "nopCommerce gift card"),
        [RewardPoints] = ("nopCommerce reward points", "nopCommerce reward points"),
        [Rounding] = ("nopCommerce rounding adjustment", "nopCommerce rounding adjustment"),
        [ArticleNumber] = ("Article number: {0}", "Article number: {0}"),
        [Refund] = ("nopCommerce refund", "nopCommerce refund"),
        [CreditRemarks] = ("Credit for nopCommerce order {1}, invoice {0}", "Credit for nopCommerce order {1}, invoice {0}"),
        [CancellationRemarks] = ("Cancellation for nopCommerce order {1}, invoice {0}", "Cancellation for nopCommerce order {1}, invoice {0}"),
        [InvoiceNote] = ("Thank you for your order. Invoice for nopCommerce order {0}.", "Thank you for your order. Invoice for nopCommerce order {0}."),
        [CollectiveCustomer] = ("Collective Online Purchases", "Collective Online Purchases")
    };

    public static string Get(string language, string key)
    {
        // An unknown key is returned as-is, so Format then treats the key itself as the format
        // string.
        if (!Texts.TryGetValue(key, out var value))
            return key;

        return IsSwedish(language) ? value.SwedishText : value.EnglishText;
    }

    public static string Format(string language, string key, params object[] args)
    {
        // string.Format throws FormatException when args has fewer items than the text has
        // placeholders, e.g. CreditRemarks given only one argument.
        return string.Format(GetCulture(language), Get(language, key), args);
    }

    public static string FormatDate(DateTime date)
    {
        return date.ToString(FortnoxIntegrationDefaults.DateFormat, CultureInfo.InvariantCulture);
    }

    public static string FormatRate(string language, decimal rate)
    {
        // The number separator follows the culture: 25m gives "25,00%" for Swedish and "25.00%"
        // for English.
        return rate.ToString("0.00", GetCulture(language)) + "%";
    }

    public static bool IsSwedish(string language)
    {
        // Matches by prefix, so "sv-SE" and "SV" both count as Swedish, as do null and "".
        return string.IsNullOrWhiteSpace(language) ||
            language.StartsWith(FortnoxIntegrationDefaults.SwedishCode, StringComparison.InvariantCultureIgnoreCase);
    }

    public static string ToFortnoxLanguage(string language)
    {
        // Collapses any language into one of exactly two codes, English for anything not Swedish.
        return IsSwedish(language) ? FortnoxIntegrationDefaults.SwedishCode : FortnoxIntegrationDefaults.EnglishCode;
    }

    public static CultureInfo GetCulture(string language)
    {
        try
        {
            // Falls back to the invariant culture if the runtime cannot provide the named culture.
            return CultureInfo.GetCultureInfo(IsSwedish(language) ? "sv-SE" : "en-US");
        }
        catch
        {
            return CultureInfo.InvariantCulture;
        }
    }
}
