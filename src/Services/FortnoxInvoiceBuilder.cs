/*
 * Turns a nopCommerce order into a Fortnox invoice or order draft, and also builds the matching
 * Fortnox customer and credit rows. BuildAsync drives the flow. It resolves currency and language,
 * then calls DecideVatAsync to choose a VAT type. It then calls BuildLinesAsync to turn items,
 * attributes, discounts, shipping, fees, gift cards and reward points into line drafts. ToRow
 * turns each draft into a priced row, and SimulateTotal recomputes the total so a rounding row can
 * absorb small gaps. Failures are written to the shared FortnoxInvoiceDraft instead of being
 * thrown, and each step returns as soon as draft.Error is set.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

/// <summary>
/// Holds only readonly injected services and settings, so all per-order state lives in the
/// FortnoxInvoiceDraft passed between methods. Most members are virtual or protected, so a subclass
/// can replace a single step.
/// </summary>
public class FortnoxInvoiceBuilder
{
    /// <summary>
    /// Only PrimaryStoreCurrencyId is read from these settings, so every draft is built in the
    /// primary store currency.
    /// </summary>
    private readonly CurrencySettings _currencySettings;
    private readonly IAddressService _addressService;
    private readonly ICountryService _countryService;
    private readonly ICurrencyService _currencyService;
    private readonly ICustomerService _customerService;
    private readonly IFortnoxTaxMappingService _taxMappingService;
    private readonly IGiftCardService _giftCardService;
    private readonly ILanguageService _languageService;
    private readonly ILocalizationService _localizationService;
    private readonly IOrderService _orderService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IProductService _productService;
    private readonly IRewardPointService _rewardPointService;
    private readonly IShipmentService _shipmentService;
    /// <summary>
    /// TaxBasedOn and its related flags decide which address drives the VAT classification in
    /// GetTaxAddressAsync.
    /// </summary>
    private readonly TaxSettings _taxSettings;

    public FortnoxInvoiceBuilder(
        CurrencySettings currencySettings,
        IAddressService addressService,
        ICountryService countryService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        IFortnoxTaxMappingService taxMappingService,
        IGiftCardService giftCardService,
        ILanguageService languageService,
        ILocalizationService localizationService,
        IOrderService orderService,
        IPaymentPluginManager paymentPluginManager,
        IProductService productService,
        IRewardPointService rewardPointService,
        IShipmentService shipmentService,
        TaxSettings taxSettings)
    {
        _currencySettings = currencySettings;
        _addressService = addressService;
        _countryService = countryService;
        _currencyService = currencyService;
        _customerService = customerService;
        _taxMappingService = taxMappingService;
        _giftCardService = giftCardService;
        _languageService = languageService;
        _localizationService = localizationService;
        _orderService = orderService;
        _paymentPluginManager = paymentPluginManager;
        _productService = productService;
        _rewardPointService = rewardPointService;
        _shipmentService = shipmentService;
        _taxSettings = taxSettings;
    }

    /// <summary>
    /// Result of DecideVatAsync, read by line building, row conversion and BuildAsync. When the tax
    /// address has no country, the country fields hold Sweden's code.
    /// </summary>
    public class VatDecision
    {
        public string VatType { get; set; }
        /// <summary>
        /// A positive mapping account overrides the per-type and per-rate accounts in
        /// GetAccountNumber. Null means there is no override.
        /// </summary>
        public int? SalesAccount { get; set; }
        /// <summary>
        /// Trimmed and upper-cased from the mapping, then copied onto every row ToRow produces.
        /// </summary>
        public string VatCode { get; set; }
        /// <summary>
        /// Appended on its own line after the invoice remarks in BuildAsync.
        /// </summary>
        public string Note { get; set; }
        public string CountryCode { get; set; }
        public string CountryName { get; set; }
        public bool IsEu { get; set; }
        public bool IsSweden { get; set; }
        public bool IsBusiness { get; set; }

        /// <summary>
        /// Export and VAT-free types make GetLineRate skip rate detection and make ToRow send VAT 0
        /// on every row.
        /// </summary>
        public bool IsVatFree => VatType is FortnoxIntegrationDefaults.VatTypeExport or FortnoxIntegrationDefaults.VatTypeVatFree;
        /// <summary>
        /// Only the EU type lets GetLineRate keep a whole foreign rate instead of snapping it to a
        /// Swedish one.
        /// </summary>
        public bool AllowForeignRates => VatType == FortnoxIntegrationDefaults.VatTypeEu;
        /// <summary>
        /// For reverse-charge types BuildAsync copies this flag onto the draft, and
        /// PrepareCustomerAsync then makes the customer a company.
        /// </summary>
        public bool RequiresPerCustomer => VatType is FortnoxIntegrationDefaults.VatTypeEuReversed or FortnoxIntegrationDefaults.VatTypeSeReversed;
    }

    /// <summary>
    /// Intermediate line before conversion to a Fortnox row. The amounts are line totals for the
    /// whole quantity, and ToRow divides them by Quantity. IsGoods marks item and
    /// checkout-attribute lines, whose rates weight the discount split. Candidate, when set,
    /// carries article data that BuildAsync links to the produced row.
    /// </summary>
    protected class LineDraft
    {
        public string Description { get; set; }
        /// <summary>
        /// Defaults to 1, so shipping, fee, discount and payment lines become single-unit rows with
        /// their full amount as price.
        /// </summary>
        public decimal Quantity { get; set; } = 1;
        public decimal AmountExclTax { get; set; }
        public decimal AmountInclTax { get; set; }
        public decimal Rate { get; set; }
        public FortnoxArticleCandidate Candidate { get; set; }
        public bool IsGoods { get; set; }
    }

    /// <summary>
    /// Matches br tags and closing p, div, li, tr and heading tags, so ToPlainText can turn block
    /// ends into newlines before every other tag is removed.
    /// </summary>
    private static readonly Regex PlainTextBreakRegex = new(@"<(?:\s*br\s*/?|/\s*(?:p|div|li|tr|h[1-6]))\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex HtmlTagRegex = new(@"<[^>]+>", RegexOptions.Compiled);

    /// <summary>
    /// Rounds to cents with halves going away from zero: 2.345 gives 2.35 and -2.345 gives -2.35.
    /// Every money comparison in this class goes through it.
    /// </summary>
    public static decimal Round2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// A partially refunded order still counts as paid, so it gets the paid remarks and terms, and
    /// its due date equals the invoice date.
    /// </summary>
    public static bool IsPaid(Order order) => order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded;

    public static string ToPlainText(string html)
    {
        // Null, empty and whitespace-only input all give an empty string, never null.
        if (string.IsNullOrWhiteSpace(html))
            return string.Empty;

        // Block ends become newlines before the tags are stripped. Otherwise "Color: Red<br
        // />Size: M" would collapse to "Color: RedSize: M" instead of two lines.
        var text = PlainTextBreakRegex.Replace(html, "\n");
        text = HtmlTagRegex.Replace(text, string.Empty);
        // Entities are decoded only after the tags are gone, so an encoded "&lt;b&gt;" in the text
        // survives as literal text instead of being stripped as a tag.
        text = WebUtility.HtmlDecode(text);
        // Each line is trimmed and blank lines are dropped, so callers can join with ", " without
        // getting empty entries.
        return string.Join("\n", text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// Returns null, not an empty string, for blank input, so optional Fortnox fields stay unset.
    /// Otherwise the text is trimmed and limited to maxLength.
    /// </summary>
    public static string Cut(string text, int maxLength) =>
        string.IsNullOrWhiteSpace(text)
            ? null
            : CommonHelper.EnsureMaximumLength(text.Trim(), maxLength);

    /// <summary>
    /// Writes up to four decimals with a dot and no trailing zeros: 3m gives "3" and 1.5m gives
    /// "1.5". ParseQuantity reads this format back.
    /// </summary>
    public static string FormatQuantity(decimal quantity) => quantity.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null or unparseable text counts as 1, matching the quantity default in LineDraft and ToRow.
    /// </summary>
    public static decimal ParseQuantity(string quantity) =>
        decimal.TryParse(quantity, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : 1;

    public static string ClassifyCountry(string countryCode)
    {
        // A missing code is treated as Sweden. Callers in this class pass codes already trimmed
        // and upper-cased by GetCountryCodeAsync.
        if (string.IsNullOrWhiteSpace(countryCode) || string.Equals(countryCode, FortnoxIntegrationDefaults.SwedenCountryCode, StringComparison.InvariantCultureIgnoreCase))
            return "SE";

        return FortnoxIntegrationDefaults.EuCountries.Contains(countryCode) ? "EU" : "OUTSIDE_EU";
    }

    /// <summary>
    /// Keeps only letters and digits and upper-cases them, so "se 12-34" becomes "SE1234". Null
    /// gives an empty string.
    /// </summary>
    public static string NormalizeVatNumber(string value) =>
        new string((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Shipping-address mode prefers the pickup point for a pickup order when pickup-based tax is
    /// on, and otherwise uses the shipping address. Default-address mode uses the configured
    /// default address.
    /// </summary>
    protected virtual async Task<Address> GetTaxAddressAsync(Order order)
    {
        Address address = null;

        switch (_taxSettings.TaxBasedOn)
        {
            case TaxBasedOn.ShippingAddress:
                if (order.PickupInStore && order.PickupAddressId.HasValue && _taxSettings.TaxBasedOnPickupPointAddress)
                    address = await _addressService.GetAddressByIdAsync(order.PickupAddressId.Value);
                else if (order.ShippingAddressId.HasValue)
                    address = await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value);
                break;
            case TaxBasedOn.DefaultAddress:
                address = await _addressService.GetAddressByIdAsync(_taxSettings.DefaultTaxAddressId);
                break;
        }

        // Any other tax mode, or a lookup that found nothing (such as a shipping-based order
        // without a shipping address), falls back to the billing address.
        return address ?? await _addressService.GetAddressByIdAsync(order.BillingAddressId);
    }

    protected virtual async Task<string> GetCountryCodeAsync(Address address)
    {
        // A null address and CountryId 0 (no country chosen) both yield null, which callers
        // replace with a fallback code.
        if (!(address?.CountryId is int countryId and not 0))
            return null;

        var country = await _countryService.GetCountryByIdAsync(countryId);
        // Trimmed and upper-cased so the code matches the Sweden comparison and the EU lookup in
        // ClassifyCountry.
        return country?.TwoLetterIsoCode?.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Gives an empty string when the order has no payment method. Otherwise it gives the plugin's
    /// friendly name, or the raw system name when the plugin or its name is missing.
    /// </summary>
    public virtual async Task<string> GetPaymentMethodNameAsync(Order order)
    {
        if (string.IsNullOrWhiteSpace(order.PaymentMethodSystemName))
            return string.Empty;

        try
        {
            var plugin = await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
            return plugin?.PluginDescriptor?.FriendlyName ?? order.PaymentMethodSystemName;
        }
        catch
        {
            return order.PaymentMethodSystemName;
        }
    }

    public virtual async Task<string> GetPrimaryCurrencyCodeAsync()
    {
        // Null when the currency record or its code is missing. BuildAsync treats that as a
        // non-retryable error.
        var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        return currency?.CurrencyCode?.Trim().ToUpperInvariant();
    }

    public virtual async Task<string> GetArticleNumberAsync(FortnoxIntegrationSettings settings, Product product, string attributesXml)
    {
        // ManufacturerPartNumber, Id and Gtin pick their own source, and any other key falls back
        // to SKU. The attribute XML is passed so attribute combinations can supply their own
        // values.
        var value = settings.ProductKey switch
        {
            ProductKey.ManufacturerPartNumber => await _productService.FormatMpnAsync(product, attributesXml),
            ProductKey.Id => product.Id.ToString(CultureInfo.InvariantCulture),
            ProductKey.Gtin => await _productService.FormatGtinAsync(product, attributesXml),
            _ => await _productService.FormatSkuAsync(product, attributesXml),
        };

        // An empty string rather than null means "no identifier". BuildLinesAsync then adds a
        // warning instead of an article candidate.
        return value?.Trim() ?? string.Empty;
    }

    public virtual async Task<string> GetDocumentLanguageAsync(Order order, FortnoxIntegrationSettings settings)
    {
        // The English setting gives English. The customer-language setting gives Swedish only when
        // the customer's language culture starts with the Swedish code, and English otherwise,
        // including when the language or culture is missing. Any other setting gives Swedish.
        return settings.DocumentLanguage switch
        {
            DocumentLanguage.English => FortnoxIntegrationDefaults.EnglishCode,
            DocumentLanguage.CustomerLanguage => await _languageService.GetLanguageByIdAsync(order.CustomerLanguageId)
                is { LanguageCulture: { } culture } &&
                culture.StartsWith(FortnoxIntegrationDefaults.SwedishCode, StringComparison.InvariantCultureIgnoreCase) ? FortnoxIntegrationDefaults.SwedishCode : FortnoxIntegrationDefaults.EnglishCode,
            _ => FortnoxIntegrationDefaults.SwedishCode,
        };
    }

    /// <summary>
    /// Converts the chosen UTC time to a Swedish date. The paid option falls back to the creation
    /// time for orders without a paid date, and any other setting uses today's Swedish date, so the
    /// result depends on when the sync runs.
    /// </summary>
    public virtual DateTime GetInvoiceDate(Order order, FortnoxIntegrationSettings settings) => settings.InvoiceDateSource switch
    {
        InvoiceDateSource.OrderCreated => FortnoxHttpClient.ToSwedishDate(order.CreatedOnUtc),
        InvoiceDateSource.OrderPaid => FortnoxHttpClient.ToSwedishDate(order.PaidDateUtc ?? order.CreatedOnUtc),
        _ => FortnoxHttpClient.GetSwedishToday(),
    };

    protected virtual async Task<DateTime> GetDeliveryDateAsync(Order order, FortnoxIntegrationSettings settings, DateTime invoiceDate)
    {
        switch (settings.DeliveryDateSource)
        {
            case DeliveryDateSource.ShippedDate:
                // Takes the earliest shipment that has a shipped date. If none has shipped yet,
                // the invoice date is used instead.
                var shipment = (await _shipmentService.GetShipmentsByOrderIdAsync(order.Id, true))
                    .Where(shipment => shipment.ShippedDateUtc.HasValue)
                    .OrderBy(shipment => shipment.ShippedDateUtc)
                    .FirstOrDefault();
                return shipment?.ShippedDateUtc is { } shippedDate
                    ? FortnoxHttpClient.ToSwedishDate(shippedDate) : invoiceDate;
            case DeliveryDateSource.OrderDate:
                return FortnoxHttpClient.ToSwedishDate(order.CreatedOnUtc);
            default:
                return invoiceDate;
        }
    }

    /// <summary>
    /// Replaces the placeholder tags in a settings text with order data, matching tags
    /// case-insensitively. Returns null for a blank template or a blank result, so the Fortnox
    /// field is left unset.
    /// </summary>
    public virtual async Task<string> FormatTemplateAsync(string template, Order order, Store store, int days = 0)
    {
        if (string.IsNullOrWhiteSpace(template))
            return null;

        var address = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        // A paid order with no recorded paid date uses the current time, so the paid tag is filled
        // for every paid order. An unpaid order without a paid date gets an empty string.
        var paidDate = order.PaidDateUtc.HasValue || IsPaid(order)
            ? FortnoxDocumentTexts.FormatDate(FortnoxHttpClient.ToSwedishDate(order.PaidDateUtc ?? DateTime.UtcNow))
            : string.Empty;
        // The company name wins over the person name. With neither, the name tag becomes an empty
        // string.
        var customerName = !string.IsNullOrWhiteSpace(address?.Company)
            ? address.Company.Trim()
            : (address?.FirstName + " " + address?.LastName).Trim();

        // The payment reference prefers the capture transaction id over the authorization id. The
        // quantity tag is the only replacement done case-sensitively and is swapped for a
        // placeholder rather than a value.
        var result = template
            .Replace(FortnoxIntegrationDefaults.TagOrderNumber, order.CustomOrderNumber ?? order.Id.ToString(CultureInfo.InvariantCulture), StringComparison.InvariantCultureIgnoreCase)
            .Replace(FortnoxIntegrationDefaults.TagOrderId, order.Id.ToString(CultureInfo.InvariantCulture), StringComparison.InvariantCultureIgnoreCase)
            .Replace(FortnoxIntegrationDefaults.TagDate, FortnoxDocumentTexts.FormatDate(FortnoxHttpClient.ToSwedishDate(order.CreatedOnUtc)), StringComparison.InvariantCultureIgnoreCase)
            .Replace(FortnoxIntegrationDefaults.TagPaid, paidDate, StringComparison.InvariantCultureIgnoreCase)
            .Replace(FortnoxIntegrationDefaults.TagShop, store?.Name ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
            .Replace(FortnoxIntegrationDefaults.TagShipping, order.ShippingMethod ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
            .Replace(FortnoxIntegrationDefaults.TagEmail, address?.Email ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
            .Replace(FortnoxIntegrationDefaults.TagName, customerName, StringComparison.InvariantCultureIgnoreCase)
            .Replace(FortnoxIntegrationDefaults.TagPaymentReference, order.CaptureTransactionId ?? order.AuthorizationTransactionId ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
            .Replace(FortnoxIntegrationDefaults.TagPaymentDays, days.ToString(CultureInfo.InvariantCulture), StringComparison.InvariantCultureIgnoreCase)
            .Replace(FortnoxIntegrationDefaults.TagQuantity, FortnoxIntegrationDefaults.QuantityPlaceholder);

        // Resolving the payment method loads a plugin, so it only runs when the template contains
        // that tag.
        if (result.Contains(FortnoxIntegrationDefaults.TagPaymentMethod, StringComparison.InvariantCultureIgnoreCase))
            result = result.Replace(FortnoxIntegrationDefaults.TagPaymentMethod, await GetPaymentMethodNameAsync(order),
                StringComparison.InvariantCultureIgnoreCase);

        return string.IsNullOrWhiteSpace(result) ? null : result.Trim();
    }

    /// <summary>
    /// Chooses the VAT type in priority order: a recognised type from the tax mapping first, then
    /// Sweden, then the EU rules, and export for every other country. The mapping's account, code
    /// and note are applied even when its type is missing or unrecognised.
    /// </summary>
    public virtual async Task<VatDecision> DecideVatAsync(Order order, FortnoxIntegrationSettings settings, IList<string> warnings = null)
    {
        var taxAddress = await GetTaxAddressAsync(order);
        // Without a resolvable country code the order is classified as Swedish.
        var countryCode = await GetCountryCodeAsync(taxAddress) ?? FortnoxIntegrationDefaults.SwedenCountryCode;
        var country = taxAddress?.CountryId is int countryId and > 0
            ? await _countryService.GetCountryByIdAsync(countryId)
            : null;
        var region = ClassifyCountry(countryCode);
        var decision = new VatDecision
        {
            CountryCode = countryCode,
            CountryName = country?.Name ?? countryCode,
            IsSweden = region == "SE",
            IsEu = region == "EU",
            IsBusiness = !string.IsNullOrWhiteSpace(order.VatNumber),
        };
        // Tax is judged on the rounded total, so tax below half a cent counts as no tax charged.
        var taxCharged = Round2(order.OrderTax) != 0;

        // The mapping is looked up by store, tax-address country id (0 when unknown) and business
        // flag. A null mapping leaves account, code and note null and lets the rules below choose
        // the type.
        var mapping = await _taxMappingService.ResolveAsync(order.StoreId, taxAddress?.CountryId ?? 0, decision.IsBusiness);
        decision.SalesAccount = mapping?.SalesAccount is > 0 ? mapping.SalesAccount : null;
        decision.VatCode = string.IsNullOrWhiteSpace(mapping?.VatCode) ? null : mapping.VatCode.Trim().ToUpperInvariant();
        decision.Note = string.IsNullOrWhiteSpace(mapping?.Note) ? null : mapping.Note.Trim();

        // The mapping type is trimmed and upper-cased before being checked against the known
        // types, so differences in case or spacing in the mapping don't matter.
        if (!string.IsNullOrWhiteSpace(mapping?.VatType) &&
            FortnoxIntegrationDefaults.VatTypes.Contains(mapping.VatType.Trim().ToUpperInvariant()))
        {
            decision.VatType = mapping.VatType.Trim().ToUpperInvariant();
        }
        else if (decision.IsSweden)
        {
            decision.VatType = FortnoxIntegrationDefaults.VatTypeSe;
        }
        else if (decision.IsEu)
        {
            // For EU countries a business buyer with no tax charged becomes reverse charge.
            // Charged tax uses the EU type when OSS is on and the Swedish type otherwise. A
            // private buyer without tax falls back to the Swedish type, and a warning is added
            // when a list was passed.
            if (decision.IsBusiness && !taxCharged)
            {
                decision.VatType = FortnoxIntegrationDefaults.VatTypeEuReversed;
            }
            else if (taxCharged)
            {
                decision.VatType = settings.UseOss ? FortnoxIntegrationDefaults.VatTypeEu : FortnoxIntegrationDefaults.VatTypeSe;
            }
            else
            {
                decision.VatType = FortnoxIntegrationDefaults.VatTypeSe;
                warnings?.Add("Försäljningen till " + decision.CountryName + " debiterades inte med moms och hanteras därför som svensk försäljning. Om OSS-försäljning avses kan adressen vara fel på ordern.");
            }
        }
        else
        {
            // Export applies regardless of VAT number. If tax was charged anyway, BuildLinesAsync
            // rejects the order.
            decision.VatType = FortnoxIntegrationDefaults.VatTypeExport;
        }

        return decision;
    }

    /// <summary>
    /// Each failure sets draft.Error and returns at once with whatever fields are filled so far.
    /// Retryable is set to false, because the same order data would fail again. Invoice or Order is
    /// only set at the very end, so callers must check Error first.
    /// </summary>
    public virtual async Task<FortnoxInvoiceDraft> BuildAsync(Order order, FortnoxIntegrationSettings settings, Store store)
    {
        var draft = new FortnoxInvoiceDraft
        {
            Language = await GetDocumentLanguageAsync(order, settings),
        };
        draft.CurrencyCode = await GetPrimaryCurrencyCodeAsync();

        if (string.IsNullOrWhiteSpace(draft.CurrencyCode))
        {
            draft.Error = "Unable to determine the primary store currency.";
            draft.Retryable = false;
            return draft;
        }

        var decision = await DecideVatAsync(order, settings, draft.Warnings);
        draft.VatType = decision.VatType;
        draft.CountryCode = decision.CountryCode;
        draft.RequiresPerCustomer = decision.RequiresPerCustomer;

        // DecideVatAsync only chooses reverse charge on its own for orders with a VAT number, but
        // a mapping can force it for any buyer. This check catches that case before any lines are
        // built.
        if (decision.VatType == FortnoxIntegrationDefaults.VatTypeEuReversed && string.IsNullOrWhiteSpace(order.VatNumber))
        {
            draft.Error = $"Order billingLande:VATType:ADGK:{decision.VatType} requires a validated EU VAT number.";
            draft.FailedStep = FortnoxLogType.Tax;
            draft.Retryable = false;
            return draft;
        }

        // BuildLinesAsync reports errors through draft.Error and returns a partial list, so the
        // list is discarded when an error is set.
        var lines = await BuildLinesAsync(order, settings, decision, draft);
        if (!string.IsNullOrEmpty(draft.Error))
            return draft;

        var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        if (billingAddress is null)
        {
            draft.Error = "The order does not have a billing address.";
            draft.Retryable = false;
            return draft;
        }

        // A negative total is refused here and never produces a draft.
        draft.ExpectedTotal = Round2(order.OrderTotal);
        if (draft.ExpectedTotal < 0)
        {
            draft.Error = "Credits are synchronized only through the order detail view.";
            draft.Retryable = false;
            return draft;
        }

        // Gross and Net force the price basis, and any other mode follows how the customer saw
        // prices. The same flag drives ToRow, SimulateTotal and the document's VATIncluded, and
        // these must agree for the totals to match.
        var vatIncluded = settings.TaxMode switch
        {
            TaxMode.Gross => true,
            TaxMode.Net => false,
            _ => order.CustomerTaxDisplayType == TaxDisplayType.IncludingTax,
        };
        // An empty unit setting falls back to the default unit before the length limit is applied.
        var unit = Cut(string.IsNullOrWhiteSpace(settings.UnitCode) ? FortnoxIntegrationDefaults.DefaultUnit : settings.UnitCode, FortnoxIntegrationDefaults.MaxUnitLength);
        var language = draft.Language;
        // The Select lambda has side effects. Each line with an article candidate gets a link to
        // its row and the unit, and is added to draft.ArticleCandidates. ToList runs it
        // immediately, so candidates are collected even if the total check below fails.
        var rows = lines.Select(line =>
        {
            var row = ToRow(line, decision, settings, vatIncluded, unit);
            if (line.Candidate is not null)
            {
                line.Candidate.Row = row;
                line.Candidate.Unit = unit;
                draft.ArticleCandidates.Add(line.Candidate);
            }

            return row;
        }).ToList();

        // Compares the order total with the total recomputed from the rounded rows. With VAT
        // included, rows of 99.99 and 49.00 against a total of 149.00 leave 0.01, which becomes a
        // rounding row. A gap above MaxAdjustment aborts instead.
        var difference = draft.ExpectedTotal - SimulateTotal(rows, vatIncluded);
        if (Math.Abs(difference) > FortnoxIntegrationDefaults.MaxAdjustment)
        {
            draft.Error = GetDifferenceError(draft.ExpectedTotal, difference, draft.CurrencyCode);
            draft.FailedStep = FortnoxLogType.Tax;
            draft.Retryable = false;
            return draft;
        }

        // A difference above RoundingTolerance is still added, but it is also reported as a
        // warning. The rounding row has rate 0 and equal excl and incl amounts, so it adds exactly
        // the difference in both price modes.
        if (difference != 0)
        {
            if (Math.Abs(difference) > FortnoxIntegrationDefaults.RoundingTolerance)
                draft.Warnings.Add($"On an order total of {draft.ExpectedTotal} {draft.CurrencyCode} the rounding adjustment is {difference} {draft.CurrencyCode}.");

            rows.Add(ToRow(new LineDraft
            {
                Description = FortnoxDocumentTexts.Get(language, FortnoxDocumentTexts.Rounding),
                AmountExclTax = difference,
                AmountInclTax = difference,
                Rate = 0,
            }, decision, settings, vatIncluded, unit));
        }

        // Paid orders get the paid remarks and terms, and a due date equal to the invoice date.
        // Unpaid orders get the term days added. Negative term days are clamped to 0 and are also
        // the value of the days tag.
        var paid = IsPaid(order);
        var days = Math.Max(0, settings.PaymentTermDays);
        var remarks = await FormatTemplateAsync(paid ? settings.InvoiceRemarksPaid : settings.InvoiceRemarksUnpaid, order, store, days);
        // The mapping note goes on its own line after the remarks, or stands alone when there are
        // no remarks.
        if (!string.IsNullOrWhiteSpace(decision.Note))
            remarks = string.IsNullOrWhiteSpace(remarks) ? decision.Note : remarks + "\n" + decision.Note;

        var comments = await FormatTemplateAsync(settings.InvoiceComments, order, store, days);
        var invoiceDate = GetInvoiceDate(order, settings);
        var deliveryDate = await GetDeliveryDateAsync(order, settings, invoiceDate);
        var dueDate = paid ? invoiceDate : invoiceDate.AddDays(days);
        var termsOfPayment = paid ? settings.TermsOfPaymentPaid : settings.TermsOfPaymentUnpaid;
        var shippingAddress = order.ShippingAddressId.HasValue
            ? await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value)
            : null;

        // Delivery fields stay empty when shipping and billing point to the same address record.
        if (shippingAddress?.Id == billingAddress.Id)
            shippingAddress = null;

        // The customer name falls back from company to person name, then to the billing email,
        // then to a text with the customer id.
        var personName = (billingAddress.FirstName + " " + billingAddress.LastName).Trim();
        var customerName = !string.IsNullOrWhiteSpace(billingAddress.Company)
            ? billingAddress.Company.Trim()
            : personName;
        if (string.IsNullOrWhiteSpace(customerName))
            customerName = billingAddress.Email ?? "Customer " + order.CustomerId;

        // When the billing address has no email, the customer account's email is used. The result
        // is stored on the draft for PrepareCustomerAsync.
        var email = billingAddress.Email?.Trim();
        if (string.IsNullOrWhiteSpace(email))
            email = (await _customerService.GetCustomerByIdAsync(order.CustomerId))?.Email?.Trim();

        draft.CustomerEmail = email;
        // The external references carry the order id and store id behind fixed prefixes.
        var externalReference1 = $"{FortnoxIntegrationDefaults.ExternalReferencePrefix}{order.Id}";
        var externalReference2 = $"{FortnoxIntegrationDefaults.StoreReferencePrefix}{order.StoreId}";
        // When a company name is present, the person's name becomes the reference. Otherwise the
        // customer name is reused.
        var yourReference = Cut(!string.IsNullOrWhiteSpace(billingAddress.Company) && !string.IsNullOrWhiteSpace(personName)
            ? personName : customerName, FortnoxIntegrationDefaults.MaxYourReferenceLength);

        // Local helper that warns before a postal code is truncated. It captures draft, so the
        // warning lands on the draft being built.
        string ValidateZipCode(string value)
        {
            if (!string.IsNullOrWhiteSpace(value) && value.Trim().Length > FortnoxIntegrationDefaults.MaxZipCodeLength)
                draft.Warnings.Add($"Postal code {value.Trim()} is longer than {FortnoxIntegrationDefaults.MaxZipCodeLength} characters; only the first {FortnoxIntegrationDefaults.MaxZipCodeLength} characters are sent.");

            return Cut(value, FortnoxIntegrationDefaults.MaxZipCodeLength);
        }

        // Text fields are capped at 1024 characters or at a named limit. Cut turns blank values
        // into null, so empty fields are omitted rather than sent blank.
        var bill = new FortnoxInvoice
        {
            CustomerName = Cut(customerName, 1024),
            Address1 = Cut(billingAddress.Address1, 1024),
            Address2 = Cut(billingAddress.Address2, 1024),
            ZipCode = ValidateZipCode(billingAddress.ZipPostalCode),
            City = Cut(billingAddress.City, 1024),
            DeliveryName = shippingAddress is null ? null : Cut(!string.IsNullOrWhiteSpace(shippingAddress.Company)
                ? shippingAddress.Company : shippingAddress.FirstName + " " + shippingAddress.LastName, 1024),
            DeliveryAddress1 = Cut(shippingAddress?.Address1, 1024),
            DeliveryAddress2 = Cut(shippingAddress?.Address2, 1024),
            DeliveryZipCode = shippingAddress is null ? null : ValidateZipCode(shippingAddress.ZipPostalCode),
            DeliveryCity = Cut(shippingAddress?.City, 1024),
            Phone1 = Cut(billingAddress.PhoneNumber, 1024),
            InvoiceDate = FortnoxHttpClient.FormatDate(invoiceDate),
            DueDate = FortnoxHttpClient.FormatDate(dueDate),
            DeliveryDate = FortnoxHttpClient.FormatDate(deliveryDate),
            InvoiceType = FortnoxIntegrationDefaults.FortnoxInvoiceTypeStandard,
            Language = FortnoxDocumentTexts.ToFortnoxLanguage(language),
            Currency = draft.CurrencyCode,
            VATIncluded = vatIncluded,
            YourOrderNumber = Cut(order.CustomOrderNumber ?? order.Id.ToString(CultureInfo.InvariantCulture), FortnoxIntegrationDefaults.MaxYourOrderNumberLength),
            YourReference = yourReference,
            OurReference = Cut(settings.OurReference, FortnoxIntegrationDefaults.MaxOurReferenceLength),
            Remarks = Cut(remarks, FortnoxIntegrationDefaults.MaxRemarksLength),
            Comments = Cut(comments, 1024),
            TermsOfPayment = Cut(termsOfPayment, 50),
            PrintTemplate = Cut(settings.PrintTemplate, 50),
            ExternalInvoiceReference1 = Cut(externalReference1, FortnoxIntegrationDefaults.MaxExternalReferenceLength),
            ExternalInvoiceReference2 = Cut(externalReference2, FortnoxIntegrationDefaults.MaxExternalReferenceLength),
            EmailInformation = !string.IsNullOrWhiteSpace(email)
                ? new FortnoxEmailInformation { EmailAddressTo = email } : null,
            InvoiceRows = rows,
        };

        // In order mode the same values go onto an order and draft.Invoice stays null. In invoice
        // mode draft.Order stays null.
        if (settings.DocumentType == DocumentType.Order)
        {
            draft.Order = new FortnoxOrder
            {
                CustomerName = bill.CustomerName,
                Address1 = bill.Address1,
                Address2 = bill.Address2,
                ZipCode = bill.ZipCode,
                City = bill.City,
                DeliveryName = bill.DeliveryName,
                DeliveryAddress1 = bill.DeliveryAddress1,
                DeliveryAddress2 = bill.DeliveryAddress2,
                DeliveryZipCode = bill.DeliveryZipCode,
                DeliveryCity = bill.DeliveryCity,
                Phone1 = bill.Phone1,
                OrderDate = bill.InvoiceDate,
                DeliveryDate = bill.DeliveryDate,
                Language = bill.Language,
                Currency = bill.Currency,
                VATIncluded = bill.VATIncluded,
                YourOrderNumber = bill.YourOrderNumber,
                YourReference = bill.YourReference,
                OurReference = bill.OurReference,
                Remarks = bill.Remarks,
                Comments = bill.Comments,
                TermsOfPayment = bill.TermsOfPayment,
                PrintTemplate = bill.PrintTemplate,
                ExternalInvoiceReference1 = bill.ExternalInvoiceReference1,
                ExternalInvoiceReference2 = bill.ExternalInvoiceReference2,
                EmailInformation = bill.EmailInformation,
                OrderRows = rows,
            };

            // The order rows are the same row instances as bill.InvoiceRows. Each one gets its
            // ordered quantity copied from the delivered quantity.
            foreach (var row in rows)
                row.OrderedQuantity = row.DeliveredQuantity;
        }
        else
        {
            draft.Invoice = bill;
        }

        return draft;
    }

    /// <summary>
    /// Derives a line's VAT percent from its excl and incl amounts and snaps it to an accepted
    /// rate. VAT-free decisions, zero tax and zero net amounts all give rate 0 with no error. An
    /// unmappable rate is returned together with an error text.
    /// </summary>
    protected static (decimal Rate, string Error) GetLineRate(decimal amountExclTax, decimal amountInclTax, IList<decimal> orderRates, VatDecision decision)
    {
        if (decision.IsVatFree)
            return (0, null);

        var tax = amountInclTax - amountExclTax;
        if (Round2(tax) == 0 || amountExclTax == 0)
            return (0, null);

        // For example, 100 excl and 125 incl give 25, and 80 excl and 89.60 incl give 12.
        var computed = tax / amountExclTax * 100m;
        var knownRates = orderRates.Where(rate => rate > 0).ToList();
        // When the order stored its rates, the nearest positive stored rate wins, which absorbs
        // per-line rounding: stored 6 and 25 with a computed 24.97 give 25. Without stored rates,
        // the computed rate is rounded to one decimal.
        var rate = knownRates.Any()
            ? knownRates.OrderBy(candidate => Math.Abs(candidate - computed)).First()
            : Math.Round(computed, 1, MidpointRounding.AwayFromZero);

        // EU/OSS lines keep foreign rates, but the rate must be a whole percent between 0 and the
        // maximum EU rate. For example, 20.0 passes as 20, while 5.5 rounds to 6, misses by more
        // than 0.01 and fails.
        if (decision.AllowForeignRates)
        {
            var foreignRate = Math.Round(rate, 0, MidpointRounding.AwayFromZero);
            if (foreignRate is < 0 or > FortnoxIntegrationDefaults.MaxEuVatRate)
                return (rate, $"VAT rate {rate:0.####} is outside 0-27.");

            return Math.Abs(foreignRate - rate) <= 0.01m
                ? (foreignRate, null)
                : (rate, $"VAT rate {rate:0.####} is not a whole percentage. Only VATType:FFAM accepts foreign VAT percentages.");
        }

        // Every other VAT type snaps to the nearest Swedish rate within half a point. So 24.6
        // becomes 25, while 19 is too far from every rate and fails.
        var nearestSwedishRate = FortnoxIntegrationDefaults.SwedishVatRates
            .OrderBy(candidate => Math.Abs(candidate - rate))
            .First();
        if (Math.Abs(nearestSwedishRate - rate) > 0.5m)
        {
            return (rate,
                $"VAT rate {rate:0.####} is not one of 0, 6, 12, or 25. VATType:{decision.VatType} requires a whole Swedish VAT percentage. Accepted values: {string.Join(", ", FortnoxIntegrationDefaults.SwedishVatRates.Select(item => item.ToString("0.####", CultureInfo.InvariantCulture)))}.");
        }

        return (nearestSwedishRate, null);
    }

    /// <summary>
    /// Adds a discount as negative lines spread over the VAT rates of goods lines, in proportion to
    /// each rate's incl-tax amount, so each rate's base shrinks by its share. Only goods lines
    /// already in the list count.
    /// </summary>
    protected static void AddSplitDiscount(List<LineDraft> lines, string name, string language, decimal discountExclTax, decimal discountInclTax)
    {
        var groups = lines.Where(line => line.IsGoods).GroupBy(line => line.Rate)
            .Select(group => (Rate: group.Key, Base: group.Sum(line => line.AmountInclTax))).Where(group => group.Base > 0)
            .OrderByDescending(group => group.Base).ToList();
        var totalBase = groups.Sum(group => group.Base);

        // With no positive goods base or only one rate, a single line carries the full discount.
        // It uses that rate, or 0 when there are no groups, because the default tuple has rate 0.
        if (!groups.Any() || totalBase <= 0 || groups.Count == 1)
        {
            lines.Add(new LineDraft
            {
                Description = name,
                AmountExclTax = -discountExclTax,
                AmountInclTax = -discountInclTax,
                Rate = groups.FirstOrDefault().Rate,
            });

            return;
        }

        // The largest group comes first and the last group takes the remainder, so the rounded
        // shares add up to the full incl-tax discount. Example: a discount of 100 over 750 at 25%
        // and 250 at 12% gives 75.00 (60.00 excl) and 25.00 (22.32 excl).
        var remaining = discountInclTax;
        for (var index = 0; index < groups.Count; index++)
        {
            var isLast = index == groups.Count - 1;
            var share = groups[index].Base / totalBase;
            var groupDiscountInclTax = isLast ? remaining : Round2(discountInclTax * share);
            // In this multi-rate path the passed-in excl amount is not used. Each share's excl
            // amount is recomputed from its rate.
            var groupDiscountExclTax = Round2(groupDiscountInclTax * 100m / (100m + groups[index].Rate));
            remaining -= groupDiscountInclTax;
            lines.Add(new LineDraft
            {
                Description = name + " - " + FortnoxDocumentTexts.FormatRate(language, groups[index].Rate) + " moms",
                AmountExclTax = -groupDiscountExclTax,
                AmountInclTax = -groupDiscountInclTax,
                Rate = groups[index].Rate,
            });
        }
    }

    /// <summary>
    /// Builds line drafts in a fixed order: items, checkout attributes, subtotal discount,
    /// shipping, payment fee, order discount, gift cards, reward points. The order matters because
    /// both discount steps only see the goods lines added before them. On error the draft is filled
    /// and the partial list is returned.
    /// </summary>
    protected virtual async Task<List<LineDraft>> BuildLinesAsync(Order order, FortnoxIntegrationSettings settings, VatDecision decision, FortnoxInvoiceDraft draft)
    {
        var language = draft.Language;
        // The rates stored on the order guide GetLineRate. A null parse result gives an empty
        // list, so raw computed rates are used instead.
        var orderRates = _orderService.ParseTaxRates(order, order.TaxRates)?.Keys.ToList() ?? new List<decimal>();
        var lines = new List<LineDraft>();

        List<LineDraft> SetError(string error, FortnoxLogType step)
        {
            draft.Error = error;
            draft.FailedStep = step;
            draft.Retryable = false;
            return lines;
        }

        (decimal Rate, string Error) GetRate(decimal excl, decimal incl)
        {
            return GetLineRate(excl, incl, orderRates, decision);
        }

        // A VAT-free decision can't carry tax, so an order that was charged tax is rejected before
        // any lines are built.
        if (decision.IsVatFree && Round2(order.OrderTax) != 0)
        {
            draft.Error = $"Order orderrad.Moms is {order.OrderTax}, but the order belongs to a VAT-free tax rule. VATType is {decision.VatType}; configure "
                + (decision.VatType == FortnoxIntegrationDefaults.VatTypeExport
                    ? "an export/DOTYP mapping or verify the tax calculation."
                    : "a VATFREE/FTOMS mapping or verify the tax calculation.");
            draft.FailedStep = FortnoxLogType.Tax;
            draft.Retryable = false;
            return lines;
        }

        var goodsAmount = 0m;
        var goodsAmountInclTax = 0m;
        // Item prices are totals for the whole quantity. They are summed so the checkout-attribute
        // amount can be derived from the subtotal below.
        foreach (var item in await _orderService.GetOrderItemsAsync(order.Id))
        {
            var product = await _productService.GetProductByIdAsync(item.ProductId);
            // A missing product stops the whole draft and is logged as an article failure.
            if (product == null)
                return SetError($"Order item {item.Id} references missing product {item.ProductId}.", FortnoxLogType.Article);

            goodsAmount += item.PriceExclTax;
            goodsAmountInclTax += item.PriceInclTax;
            var goodsRate = GetRate(item.PriceExclTax, item.PriceInclTax);
            if (!string.IsNullOrEmpty(goodsRate.Error))
            {
                // The SKU is recorded on the draft so the product with the failing rate can be
                // identified.
                draft.Sku = product.Sku;
                return SetError(product.Name + ": " + goodsRate.Error, FortnoxLogType.Tax);
            }

            var productName = await _localizationService.GetLocalizedAsync(product, entity => entity.Name, order.CustomerLanguageId);
            if (string.IsNullOrWhiteSpace(productName))
                productName = product.Name;
            // Attribute HTML becomes a comma-separated list appended to the product name.
            var attributes = ToPlainText(item.AttributeDescription).Replace("\n", ", ");
            var sku = await _productService.FormatSkuAsync(product, item.AttributesXml);
            var description = string.IsNullOrWhiteSpace(attributes)
                ? productName.Trim()
                : productName.Trim() + ", " + attributes;

            // In custom-lines mode no article is linked, so the SKU is shown in the description
            // instead.
            if (settings.ItemSyncMode == ItemSyncMode.CustomLines && !string.IsNullOrWhiteSpace(sku))
                description += $" ({FortnoxDocumentTexts.Format(language, FortnoxDocumentTexts.ArticleNumber, sku.Trim())})";

            var line = new LineDraft
            {
                Description = description,
                Quantity = item.Quantity > 0 ? item.Quantity : 1,
                AmountExclTax = item.PriceExclTax,
                AmountInclTax = item.PriceInclTax,
                Rate = goodsRate.Rate,
                IsGoods = true,
            };
            lines.Add(line);

            // Outside custom-lines mode, a Fortnox article candidate is prepared. A missing or too
            // long article number only adds a warning and leaves the line without an article.
            if (settings.ItemSyncMode != ItemSyncMode.CustomLines)
            {
                var articleNumber = await GetArticleNumberAsync(settings, product, item.AttributesXml);
                if (string.IsNullOrWhiteSpace(articleNumber))
                    draft.Warnings.Add($"Produkten {product.Name} saknar identifierare enligt vald artikelnyckel {settings.ProductKey}.");
                else if (articleNumber.Length > FortnoxIntegrationDefaults.MaxArticleNumberLength)
                    draft.Warnings.Add($"Artikelnumret {articleNumber} är längre än Fortnox maximala längd {FortnoxIntegrationDefaults.MaxArticleNumberLength}.");
                else
                {
                    var ean = (await _productService.FormatGtinAsync(product, item.AttributesXml))?.Trim();
                    // The article price follows the Gross setting alone. The row prices follow the
                    // vatIncluded flag computed in BuildAsync.
                    var price = settings.TaxMode == TaxMode.Gross ? item.UnitPriceInclTax : item.UnitPriceExclTax;
                    // The stock type is only chosen for shippable products when the sales type is
                    // goods. Everything else becomes a service article.
                    line.Candidate = new FortnoxArticleCandidate
                    {
                        ArticleNumber = articleNumber,
                        Description = Cut(productName, FortnoxIntegrationDefaults.MaxArticleDescriptionLength),
                        Type = settings.SalesType == SalesType.Goods && product.IsShipEnabled
                            ? FortnoxIntegrationDefaults.ArticleTypeStock
                            : FortnoxIntegrationDefaults.ArticleTypeService,
                        Vat = goodsRate.Rate,
                        SalesPrice = Round2(price),
                        Ean = !string.IsNullOrWhiteSpace(ean) && ean.All(char.IsDigit) && new[] { 8, 12, 13, 14 }.Contains(ean.Length) && ean.Length <= FortnoxIntegrationDefaults.MaxEanLength ? ean : null,
                    };
                }
            }
        }

        // The checkout-attribute line is whatever part of the subtotal the items don't account
        // for. For example, a subtotal of 520 with items totalling 500 leaves a line of 20.
        var checkoutAttributesExclTax = order.OrderSubtotalExclTax - goodsAmount;
        var checkoutAttributesInclTax = order.OrderSubtotalInclTax - goodsAmountInclTax;
        // Checked after rounding, so sub-cent leftovers from item sums add no line.
        if (Round2(checkoutAttributesExclTax) != 0 || Round2(checkoutAttributesInclTax) != 0)
        {
            var checkoutAttributesRate = GetRate(checkoutAttributesExclTax, checkoutAttributesInclTax);
            if (!string.IsNullOrEmpty(checkoutAttributesRate.Error))
                return SetError(FortnoxDocumentTexts.Get(language, FortnoxDocumentTexts.CheckoutAttributes) + ": " + checkoutAttributesRate.Error, FortnoxLogType.Tax);

            var attributes = ToPlainText(order.CheckoutAttributeDescription).Replace("\n", ", ");
            var checkoutAttributesName = FortnoxDocumentTexts.Get(language, FortnoxDocumentTexts.CheckoutAttributes);
            lines.Add(new LineDraft
            {
                Description = string.IsNullOrWhiteSpace(attributes) ? checkoutAttributesName : checkoutAttributesName + ": " + attributes,
                AmountExclTax = checkoutAttributesExclTax,
                AmountInclTax = checkoutAttributesInclTax,
                Rate = checkoutAttributesRate.Rate,
                IsGoods = true,
            });
        }

        // The subtotal discount has both amounts stored and is split over the goods rates.
        if (Round2(order.OrderSubTotalDiscountExclTax) != 0 || Round2(order.OrderSubTotalDiscountInclTax) != 0)
            AddSplitDiscount(lines, FortnoxDocumentTexts.Get(language, FortnoxDocumentTexts.Discount), language, order.OrderSubTotalDiscountExclTax, order.OrderSubTotalDiscountInclTax);

        // Shipping and the payment fee are compared exactly rather than rounded, so any nonzero
        // amount adds a line.
        if (order.OrderShippingExclTax != 0 || order.OrderShippingInclTax != 0)
        {
            var shippingRate = GetRate(order.OrderShippingExclTax, order.OrderShippingInclTax);
            if (!string.IsNullOrEmpty(shippingRate.Error))
                return SetError(FortnoxDocumentTexts.Get(language, FortnoxDocumentTexts.Shipping) + ": " + shippingRate.Error, FortnoxLogType.Tax);

            var shippingName = FortnoxDocumentTexts.Get(language, FortnoxDocumentTexts.Shipping);
            lines.Add(new LineDraft
            {
                Description = string.IsNullOrWhiteSpace(order.ShippingMethod) ? shippingName : shippingName + ": " + order.ShippingMethod,
                AmountExclTax = order.OrderShippingExclTax,
                AmountInclTax = order.OrderShippingInclTax,
                Rate = shippingRate.Rate,
            });
        }

        if (order.PaymentMethodAdditionalFeeExclTax != 0 || order.PaymentMethodAdditionalFeeInclTax != 0)
        {
            var paymentRate = GetRate(order.PaymentMethodAdditionalFeeExclTax, order.PaymentMethodAdditionalFeeInclTax);
            if (!string.IsNullOrEmpty(paymentRate.Error))
                return SetError(FortnoxDocumentTexts.Get(language, FortnoxDocumentTexts.PaymentFee) + ": " + paymentRate.Error, FortnoxLogType.Tax);

            var paymentMethod = await GetPaymentMethodNameAsync(order);
            var paymentName = FortnoxDocumentTexts.Get(language, FortnoxDocumentTexts.PaymentFee);
            lines.Add(new LineDraft
            {
                Description = string.IsNullOrWhiteSpace(paymentMethod) ? paymentName : paymentName + ": " + paymentMethod,
                AmountExclTax = order.PaymentMethodAdditionalFeeExclTax,
                AmountInclTax = order.PaymentMethodAdditionalFeeInclTax,
                Rate = paymentRate.Rate,
            });
        }

        // The order discount is stored as a single incl-tax amount, so its excl amount is
        // estimated from the goods rates. With one rate, the rate is divided out: 50 at 25% gives
        // 40.00. With several rates, each is weighted by its incl-tax base. With no goods lines,
        // the amount is used unchanged.
        if (Round2(order.OrderDiscount) != 0)
        {
            var goodsRates = lines.Where(line => line.IsGoods).GroupBy(line => line.Rate).ToList();
            var orderDiscountExclTax = order.OrderDiscount;
            if (goodsRates.Count == 1)
            {
                orderDiscountExclTax = Round2(order.OrderDiscount * 100m / (100m + goodsRates[0].Key));
            }
            else if (goodsRates.Count > 1)
            {
                var totalBase = goodsRates.Sum(group => group.Sum(line => line.AmountInclTax));
                orderDiscountExclTax = totalBase > 0
                    ? Round2(goodsRates.Sum(group => order.OrderDiscount * group.Sum(line => line.AmountInclTax) / totalBase * 100m / (100m + group.Key)))
                    : order.OrderDiscount;
            }

            AddSplitDiscount(lines, FortnoxDocumentTexts.Get(language, FortnoxDocumentTexts.OrderDiscount),
                language,
                decision.IsVatFree ? order.OrderDiscount : orderDiscountExclTax,
                order.OrderDiscount);
        }

        // Gift card usages become rate-0 negative lines with equal excl and incl amounts, one per
        // usage. Usages of zero are skipped.
        foreach (var history in await _giftCardService.GetGiftCardUsageHistoryAsync(order))
        {
            if (history.UsedValue == 0)
                continue;

            var giftCard = await _giftCardService.GetGiftCardByIdAsync(history.GiftCardId);
            var giftCardName = FortnoxDocumentTexts.Get(language, FortnoxDocumentTexts.GiftCard);
            lines.Add(new LineDraft
            {
                Description = string.IsNullOrWhiteSpace(giftCard?.GiftCardCouponCode)
                    ? giftCardName
                    : giftCardName + " " + giftCard.GiftCardCouponCode,
                AmountExclTax = -history.UsedValue,
                AmountInclTax = -history.UsedValue,
                Rate = 0,
            });
        }

        // Only the reward points entry redeemed on this order is read. The description shows the
        // absolute number of points.
        if (order.RedeemedRewardPointsEntryId is int historyId)
        {
            var history = await _rewardPointService.GetRewardPointsHistoryEntryByIdAsync(historyId);
            if (history != null && history.UsedAmount != 0)
            {
                lines.Add(new LineDraft
                {
                    Description = $"{FortnoxDocumentTexts.Get(language, FortnoxDocumentTexts.RewardPoints)} ({Math.Abs(history.Points)})",
                    AmountExclTax = -history.UsedAmount,
                    AmountInclTax = -history.UsedAmount,
                    Rate = 0,
                });
            }
        }

        return lines;
    }

    /// <summary>
    /// A positive mapping account wins for every rate. Otherwise reverse charge and export use
    /// their own settings, and EU/OSS gets no account. Other types pick by rate 0, 6, 12 or 25. Any
    /// other rate, or a setting that is not positive, gives null and leaves the row without an
    /// account.
    /// </summary>
    protected static int? GetAccountNumber(VatDecision decision, FortnoxIntegrationSettings settings, decimal rate)
    {
        var accountNumber = decision.SalesAccount is > 0 ? decision.SalesAccount.Value : decision.VatType switch
        {
            FortnoxIntegrationDefaults.VatTypeEuReversed => settings.SalesAccountEuReverse,
            FortnoxIntegrationDefaults.VatTypeExport => settings.SalesAccountExport,
            FortnoxIntegrationDefaults.VatTypeEu => 0,
            _ => rate switch
            {
                0 => settings.SalesAccount0,
                6 => settings.SalesAccount6,
                12 => settings.SalesAccount12,
                25 => settings.SalesAccount25,
                _ => 0,
            },
        };
        return accountNumber > 0 ? accountNumber : null;
    }

    /// <summary>
    /// Converts a line draft into a row priced per unit: the total on the chosen basis, divided by
    /// quantity and rounded to cents. For example, 3 units totalling 299.97 give 99.99. This
    /// per-row rounding is why BuildAsync compares totals afterwards.
    /// </summary>
    protected static FortnoxInvoiceRow ToRow(LineDraft line, VatDecision decision, FortnoxIntegrationSettings settings, bool vatIncluded, string unit)
    {
        var quantity = line.Quantity <= 0 ? 1 : line.Quantity;
        var amount = vatIncluded ? line.AmountInclTax : line.AmountExclTax;
        // A VAT-free decision forces VAT 0, which also selects the rate-0 account in
        // GetAccountNumber.
        var vat = decision.IsVatFree ? 0 : line.Rate;

        return new FortnoxInvoiceRow
        {
            Description = CommonHelper.EnsureMaximumLength(string.IsNullOrWhiteSpace(line.Description) ? "Item" : line.Description.Trim(), FortnoxIntegrationDefaults.MaxRowDescriptionLength),
            DeliveredQuantity = FormatQuantity(quantity),
            Price = Round2(amount / quantity),
            VAT = (int)Math.Round(vat, 0, MidpointRounding.AwayFromZero),
            VATCode = string.IsNullOrWhiteSpace(decision.VatCode) ? null : decision.VatCode,
            Unit = unit,
            AccountNumber = GetAccountNumber(decision, settings, vat),
        };
    }

    /// <summary>
    /// Recomputes a total per VAT rate from the rounded row amounts. With VAT included, the sum is
    /// the total. Otherwise VAT is added once per rate group and rounded: two rows of 10.01 at 25%
    /// give a base of 20.02, VAT 5.005 rounded to 5.01, and a total of 25.03.
    /// </summary>
    public static decimal SimulateTotal(IEnumerable<FortnoxInvoiceRow> rows, bool vatIncluded)
    {
        var total = 0m;
        foreach (var group in rows.GroupBy(row => row.VAT ?? 0))
        {
            var vatBase = group.Sum(row => Round2((row.Price ?? 0) * ParseQuantity(row.DeliveredQuantity)));
            total += vatIncluded ? vatBase : vatBase + Round2(vatBase * group.Key / 100m);
        }

        return total;
    }

    /// <summary>
    /// Used when the recomputed rows miss the order total by more than MaxAdjustment.
    /// </summary>
    protected static string GetDifferenceError(decimal orderTotal, decimal difference, string currencyCode) =>
        $"nopCommerce total is {orderTotal} {currencyCode}; the converted invoice rows differ by {difference} {currencyCode} (tolerance {FortnoxIntegrationDefaults.MaxAdjustment})."
        + " Verify the billing address, VAT number, and saved nopCommerce rates.";

    /// <summary>
    /// Collective mode returns a shared private customer per country, with no personal data, named
    /// from the country and carrying the draft's VAT type and currency. Otherwise a per-order
    /// customer is filled from the billing and delivery addresses and the VAT number. It needs a
    /// draft from BuildAsync for the VAT type, currency, country and email.
    /// </summary>
    public virtual async Task<FortnoxCustomer> PrepareCustomerAsync(Order order, FortnoxIntegrationSettings settings, FortnoxInvoiceDraft draft, bool collective)
    {
        if (collective)
        {
            // The draft's country code comes from the tax decision, so the collective customer
            // follows the tax country rather than the billing country.
            var country = await _countryService.GetCountryByTwoLetterIsoCodeAsync(draft.CountryCode);
            return new FortnoxCustomer
            {
                Name = FortnoxDocumentTexts.Format(draft.Language, FortnoxDocumentTexts.CollectiveCustomer, country?.Name ?? draft.CountryCode),
                Type = FortnoxIntegrationDefaults.CustomerTypePrivate,
                VATType = draft.VatType,
                CountryCode = draft.CountryCode,
                Currency = draft.CurrencyCode,
                Comments = "SYSTEMGEN: nopCommerce-Collective",
            };
        }

        var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        var shippingAddress = order.ShippingAddressId.HasValue
            ? await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value)
            : null;

        if (shippingAddress?.Id == billingAddress?.Id)
            shippingAddress = null;

        var personName = (billingAddress?.FirstName + " " + billingAddress?.LastName).Trim();
        var addressCompany = !string.IsNullOrWhiteSpace(billingAddress?.Company)
            ? billingAddress.Company.Trim() : null;
        // Reverse-charge drafts always produce a company customer. Other drafts only do so when
        // company-as-customer is on and the address has a company.
        var isCompany = draft.RequiresPerCustomer || (settings.UseCompanyAsCustomer && addressCompany != null);
        var customerName = addressCompany ?? personName;
        if (string.IsNullOrWhiteSpace(customerName))
            customerName = draft.CustomerEmail ?? "Customer " + order.CustomerId;
        // The VAT number is normalized and left null when nothing remains after normalization.
        var vatNumber = NormalizeVatNumber(order.VatNumber);

        // The comment marker stores the nopCommerce customer id on the Fortnox customer. The
        // billing country wins over the tax-decision country, which only covers a billing address
        // without a country.
        return new FortnoxCustomer
        {
            Name = Cut(customerName, 1024),
            Type = isCompany ? FortnoxIntegrationDefaults.CustomerTypeCompany : FortnoxIntegrationDefaults.CustomerTypePrivate,
            VATType = draft.VatType,
            VATNumber = string.IsNullOrEmpty(vatNumber) ? null : Cut(vatNumber, 50),
            Address1 = Cut(billingAddress?.Address1, 1024),
            Address2 = Cut(billingAddress?.Address2, 1024),
            ZipCode = Cut(billingAddress?.ZipPostalCode, FortnoxIntegrationDefaults.MaxZipCodeLength),
            City = Cut(billingAddress?.City, 1024),
            CountryCode = await GetCountryCodeAsync(billingAddress) ?? draft.CountryCode,
            Email = Cut(draft.CustomerEmail, 1024),
            EmailInvoice = Cut(draft.CustomerEmail, 1024),
            Phone1 = Cut(billingAddress?.PhoneNumber, 1024),
            Currency = draft.CurrencyCode,
            DeliveryName = shippingAddress is null ? null : Cut(!string.IsNullOrWhiteSpace(shippingAddress.Company)
                ? shippingAddress.Company : shippingAddress.FirstName + " " + shippingAddress.LastName, 1024),
            DeliveryAddress1 = Cut(shippingAddress?.Address1, 1024),
            DeliveryAddress2 = Cut(shippingAddress?.Address2, 1024),
            DeliveryZipCode = Cut(shippingAddress?.ZipPostalCode, FortnoxIntegrationDefaults.MaxZipCodeLength),
            DeliveryCity = Cut(shippingAddress?.City, 1024),
            DeliveryCountryCode = shippingAddress is null ? null : await GetCountryCodeAsync(shippingAddress),
            Comments = Cut("SYSTEMGEN: nopCommerce-KundID: " + order.CustomerId, 1024),
        };
    }

    /// <summary>
    /// Builds negative rows that credit an amount against an existing invoice, spread over the
    /// invoice's VAT rates by each rate's share of the gross total. The account and VAT code are
    /// reused from the original rows. The rows end up summing to minus the amount according to
    /// SimulateTotal.
    /// </summary>
    public virtual List<FortnoxInvoiceRow> BuildCreditRows(FortnoxInvoice invoice, decimal amount, string unit)
    {
        // Any language other than Swedish falls back to English for the row texts.
        var language = string.Equals(invoice.Language, FortnoxIntegrationDefaults.SwedishCode, StringComparison.InvariantCultureIgnoreCase) ? FortnoxIntegrationDefaults.SwedishCode : FortnoxIntegrationDefaults.EnglishCode;
        var vatIncluded = invoice.VATIncluded == true;
        var total = Round2(amount);
        var rows = new List<FortnoxInvoiceRow>();
        // Groups priced rows by VAT rate and computes each group's gross amount, adding rounded
        // VAT when prices exclude it. Groups that are not positive are dropped, and the largest
        // group comes first.
        var groups = (invoice.InvoiceRows ?? new())
            .Where(row => row.Price.HasValue)
            .GroupBy(row => row.VAT ?? 0)
            .Select(group =>
            {
                var vatBase = group.Sum(row => Round2(row.Price!.Value * ParseQuantity(row.DeliveredQuantity)));
                return ((decimal Rate, decimal Amount))(group.Key, vatIncluded ? vatBase : vatBase + Round2(vatBase * group.Key / 100m));
            })
            .Where(group => group.Amount > 0)
            .OrderByDescending(group => group.Amount)
            .ToList();
        // An invoice without positive rows is credited in full at rate 0.
        if (!groups.Any())
            groups.Add((0, total));

        var totalBase = groups.Sum(group => group.Amount);
        var remaining = total;
        var description = FortnoxDocumentTexts.Get(language, FortnoxDocumentTexts.Refund);
        // Takes the first positive account seen for each rate. Rates without one get null.
        var accountsByRate = (invoice.InvoiceRows ?? new())
            .Where(row => row.AccountNumber is > 0)
            .GroupBy(row => row.VAT ?? 0)
            .ToDictionary(group => (decimal)group.Key, group => group.First().AccountNumber);
        // A single VAT code, the first one found on the invoice, is applied to every credit row.
        var vatCode = (invoice.InvoiceRows ?? new())
            .Select(row => row.VATCode)
            .FirstOrDefault(code => !string.IsNullOrWhiteSpace(code));

        for (var index = 0; index < groups.Count; index++)
        {
            // Shares are rounded and the last group takes the remainder: 100 over gross 750 and
            // 250 gives 75.00 and 25.00. A share of zero adds no row.
            var groupAmount = index == groups.Count - 1 ? remaining : Round2(total * groups[index].Amount / totalBase);
            remaining -= groupAmount;
            if (groupAmount == 0)
                continue;

            rows.Add(new FortnoxInvoiceRow
            {
                Description = description + " - " + FortnoxDocumentTexts.FormatRate(language, groups[index].Rate) + " moms",
                DeliveredQuantity = "1",
                Price = -(vatIncluded ? groupAmount : Round2(groupAmount * 100m / (100m + groups[index].Rate))),
                VAT = (int)groups[index].Rate,
                VATCode = vatCode,
                Unit = unit,
                AccountNumber = accountsByRate.GetValueOrDefault(groups[index].Rate),
            });
        }

        // Rounding the net price can miss the target by a cent. For excl-VAT invoices, each taxed
        // row is tried one cent up and then one cent down. The first nudge that makes the total
        // exact is kept, and the rest are reverted.
        var difference = -total - SimulateTotal(rows, vatIncluded);
        if (difference != 0 && !vatIncluded)
        {
            foreach (var row in rows.Where(row => row.VAT > 0))
            {
                var basePrice = row.Price!.Value;
                foreach (var delta in new[] { 0.01m, -0.01m })
                {
                    row.Price = basePrice + delta;
                    if (-total - SimulateTotal(rows, vatIncluded) == 0)
                        break;
                    row.Price = basePrice;
                }

                difference = -total - SimulateTotal(rows, vatIncluded);
                if (difference == 0)
                    break;
            }
        }

        // Any gap that remains becomes a rate-0 rounding row without an account.
        if (difference != 0)
        {
            rows.Add(new FortnoxInvoiceRow
            {
                Description = FortnoxDocumentTexts.Get(language, FortnoxDocumentTexts.Rounding),
                DeliveredQuantity = "1",
                Price = difference,
                VAT = 0,
                Unit = unit,
            });
        }

        return rows;
    }
}
