// Stand-in for the Fortnox API: the in-memory company register and the work done on customers, articles, invoices, orders and payments.
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace FortnoxApi;

/// <summary>
/// Holds customers, articles, invoices, orders and invoice payments in case-insensitive
/// dictionaries keyed by their numbers, and checks values against the register lists in
/// StandInOptions. Run executes a piece of work under one lock that guards all of this state.
/// Invoices and orders go through ClearComputed, then Prepare, which fills defaults from the
/// customer and the registers and validates them, then Compute, which sums rows per VAT rate and
/// derives an invoice's balance from its stored payments, and finally Touch. Failures are raised as
/// FortnoxException with status 400, or 404 for a missing record fetched by number, together with a
/// code from Codes.
/// </summary>
public sealed class FortnoxException(int status, int code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public int Code { get; } = code;
}

/// <summary>The error codes this stand-in answers with (the not-found ones are those Fortnox uses for missing records).</summary>
public static class Codes
{
    public const int CustomerNotFound = 2000433;
    public const int ArticleNotFound = 2001302;
    public const int DocumentNotFound = 2000428;
    public const int PaymentNotFound = 2000204;
    public const int ScopeMissing = 2000663;
    public const int MissingField = 2000359;
    public const int InvalidValue = 2000588;
    public const int InvalidVat = 2000756;
    public const int NumberInUse = 2000108;
    public const int UnknownRegisterValue = 2000271;
    public const int DocumentBooked = 2000637;
    public const int AlreadyBooked = 2000644;
    public const int DocumentCancelled = 2000734;
    public const int AlreadyCredited = 2000672;
    public const int OrderInvoiced = 2000861;
    public const int HasPayments = 2000693;
    public const int NoFinancialYear = 2000729;
    public const int NoEmailAddress = 2000889;
    public const int AmountExceedsBalance = 2000915;
    public const int InvoiceNotBooked = 2000918;
}

public sealed class FortnoxStore
{
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = null,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,
        Converters = { new LenientStringConverter() }
    };

    private static readonly decimal[] VatRates = [25m, 12m, 6m, 0m];
    private static readonly string[] ReverseVatTypes = ["SEREVERSEDVAT", "EUREVERSEDVAT", "EXPORT"];
    private static readonly TimeZoneInfo Sweden = FindSweden();

    private readonly object _gate = new();
    private readonly Dictionary<string, Customer> _customers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Article> _articles = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Invoice> _invoices = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Order> _orders = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, InvoicePayment> _payments = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _vouchers = new();
    private readonly List<Unit> _units;

    public FortnoxStore(StandInOptions options)
    {
        Options = options;
        _units = options.Units.Select(Clone).ToList();
    }

    public StandInOptions Options { get; }

    /// <summary>Runs one request's work under the store's lock.</summary>
    public T Run<T>(Func<T> work)
    {
        lock (_gate)
            return work();
    }

    public static string SwedishToday() => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Sweden).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, Json), Json)!;

    /* === Registers === */

    public object CompanyInformation()
    {
        var c = Options.Company;
        return new { c.CompanyName, c.OrganizationNumber, c.DatabaseNumber, c.Address, c.ZipCode, c.City, c.CountryCode, c.Email, Phone1 = c.Phone };
    }

    public object CompanySettings()
    {
        var c = Options.Company;
        return new
        {
            Name = c.CompanyName, c.OrganizationNumber, c.VATNumber, c.Address, c.ZipCode, c.City, c.CountryCode, c.Email,
            Phone1 = c.Phone, c.DatabaseNumber, TaxEnabled = !string.IsNullOrEmpty(c.VATNumber)
        };
    }

    public IEnumerable<FinancialYear> FinancialYears(string date)
    {
        if (string.IsNullOrEmpty(date))
            return Options.FinancialYears;
        var day = ParseDate(date, "date");
        return Options.FinancialYears.Where(year => ParseDate(year.FromDate, "FromDate") <= day && day <= ParseDate(year.ToDate, "ToDate"));
    }

    public IEnumerable<PrintTemplate> PrintTemplates(string type) =>
        Options.PrintTemplates.Where(template => string.IsNullOrEmpty(type) || string.Equals(template.Type, type, StringComparison.OrdinalIgnoreCase));

    public IEnumerable<Unit> Units() => _units;

    public Unit CreateUnit(Unit unit)
    {
        Require(unit.Code, "Code");
        if (unit.Code.Length > 6)
            throw Fail(Codes.InvalidValue, "Unit code can be at most 6 characters");
        if (FindUnit(unit.Code) is not null)
            throw Fail(Codes.NumberInUse, $"Enheten \"{unit.Code}\" finns redan");
        _units.Add(unit);
        return unit;
    }

    /* === Customers === */

    public Customer GetCustomer(string number) =>
        _customers.GetValueOrDefault(number) ?? throw new FortnoxException(404, Codes.CustomerNotFound, $"Kan inte hitta kunden \"{number}\"");

    public IEnumerable<Customer> FindCustomers(IQueryCollection query)
    {
        var email = query["email"].ToString();
        var filter = query["filter"].ToString().ToLowerInvariant();
        if (filter is not ("" or "active"))
            throw Fail(Codes.InvalidValue, "filter must be active");
        return _customers.Values
            .Where(customer => email.Length == 0 || string.Equals(customer.Email?.Trim(), email.Trim(), StringComparison.OrdinalIgnoreCase))
            .Where(customer => filter.Length == 0 || customer.Active != false)
            .OrderBy(customer => NumberKey(customer.CustomerNumber)).ThenBy(customer => customer.CustomerNumber);
    }

    public Customer CreateCustomer(Customer customer)
    {
        if (string.IsNullOrWhiteSpace(customer.CustomerNumber))
            customer.CustomerNumber = NextNumber(_customers.Keys);
        else if (_customers.ContainsKey(customer.CustomerNumber = customer.CustomerNumber.Trim()))
            throw Fail(Codes.NumberInUse, $"Kundnummer \"{customer.CustomerNumber}\" används redan");
        customer.Active ??= true;
        customer.Type ??= "COMPANY";
        customer.VATType ??= "SEVAT";
        customer.Currency ??= "SEK";
        customer.CountryCode ??= "SE";
        ValidateCustomer(customer);
        _customers[customer.CustomerNumber] = customer;
        return customer;
    }

    public Customer UpdateCustomer(string number, Customer changes)
    {
        var customer = Clone(GetCustomer(number));
        Merge(customer, changes, nameof(Customer.CustomerNumber));
        ValidateCustomer(customer);
        return _customers[customer.CustomerNumber] = customer;
    }

    private void ValidateCustomer(Customer customer)
    {
        Require(customer.Name, "Name");
        OneOf(customer.Type, "Type", "PRIVATE", "COMPANY");
        OneOf(customer.VATType, "VATType", "SEVAT", "SEREVERSEDVAT", "EUREVERSEDVAT", "EUVAT", "EXPORT");
        FindCurrency(customer.Currency);
        if (customer.TermsOfPayment is not null)
            FindTerms(customer.TermsOfPayment);
        foreach (var (code, field) in new[] { (customer.CountryCode, "CountryCode"), (customer.DeliveryCountryCode, "DeliveryCountryCode") })
            if (code is not null && (code.Length != 2 || !code.All(char.IsAsciiLetter)))
                throw Fail(Codes.InvalidValue, $"{field} must be a two-letter country code");
        foreach (var (address, field) in new[] { (customer.Email, "Email"), (customer.EmailInvoice, "EmailInvoice") })
            if (!string.IsNullOrEmpty(address) && !address.Contains('@'))
                throw Fail(Codes.InvalidValue, $"{field} is not a valid e-mail address");
    }

    /* === Articles === */

    public Article GetArticle(string number) =>
        _articles.GetValueOrDefault(number) ?? throw new FortnoxException(404, Codes.ArticleNotFound, $"Kan inte hitta artikeln \"{number}\"");

    public Article CreateArticle(Article article)
    {
        Require(article.Description, "Description");
        if (string.IsNullOrWhiteSpace(article.ArticleNumber))
            article.ArticleNumber = NextNumber(_articles.Keys);
        else if (_articles.ContainsKey(article.ArticleNumber = article.ArticleNumber.Trim()))
            throw Fail(Codes.NumberInUse, $"Artikelnummer \"{article.ArticleNumber}\" används redan");
        article.Type ??= "STOCK";
        OneOf(article.Type, "Type", "STOCK", "SERVICE");
        article.VAT = CheckVat(article.VAT ?? 25m);
        if (article.Unit is not null && FindUnit(article.Unit) is null)
            throw Fail(Codes.UnknownRegisterValue, $"Enheten \"{article.Unit}\" finns inte");
        article.Active ??= true;
        article.WebshopArticle ??= false;
        return _articles[article.ArticleNumber] = article;
    }

    /* === Invoices === */

    public Invoice GetInvoice(string number) =>
        _invoices.GetValueOrDefault(number) ?? throw new FortnoxException(404, Codes.DocumentNotFound, $"Kan inte hitta fakturan \"{number}\"");

    public Invoice CreateInvoice(Invoice invoice)
    {
        ClearComputed(invoice);
        invoice.DocumentNumber = NewDocumentNumber(invoice.DocumentNumber, _invoices.Keys);
        Invoice original = null;
        if (!string.IsNullOrWhiteSpace(invoice.CreditInvoiceReference) && invoice.CreditInvoiceReference != "0")
        {
            original = _invoices.GetValueOrDefault(invoice.CreditInvoiceReference.Trim())
                ?? throw Fail(Codes.DocumentNotFound, $"Kan inte hitta fakturan \"{invoice.CreditInvoiceReference}\" som ska krediteras");
            if (original.Credit == true || original.Cancelled == true)
                throw Fail(Codes.InvalidValue, $"Faktura {original.DocumentNumber} kan inte krediteras");
            invoice.CreditInvoiceReference = original.DocumentNumber;
            invoice.Credit = true;
        }
        else
        {
            invoice.CreditInvoiceReference = null;
        }
        Prepare(invoice, "invoice");
        if (original is not null)
        {
            original.CreditInvoiceReference = invoice.DocumentNumber;
            Touch(original);
        }
        return _invoices[invoice.DocumentNumber] = invoice;
    }

    public Invoice UpdateInvoice(string number, Invoice changes)
    {
        var invoice = Clone(Changeable(GetInvoice(number), "ändras"));
        ClearComputed(changes);
        changes.CreditInvoiceReference = null;
        Merge(invoice, changes, nameof(Invoice.DocumentNumber));
        Prepare(invoice, "invoice");
        return _invoices[invoice.DocumentNumber] = invoice;
    }

    /// <summary>
    /// Booking here creates no voucher with account rows: it only marks the invoice booked and
    /// takes the next number from a counter kept per series B and financial year, whereas Fortnox
    /// posts the invoice to the ledger as a voucher.
    /// </summary>
    public Invoice Bookkeep(string number)
    {
        var invoice = GetInvoice(number);
        if (invoice.Cancelled == true)
            throw Fail(Codes.DocumentCancelled, $"Faktura {number} är makulerad och kan inte bokföras");
        if (invoice.Booked == true)
            throw Fail(Codes.AlreadyBooked, $"Faktura {number} är redan bokförd");
        var year = YearOf(invoice.InvoiceDate);
        invoice.Booked = true;
        (invoice.VoucherSeries, invoice.VoucherNumber, invoice.VoucherYear) = NextVoucher("B", year);
        return Touch(invoice);
    }

    public Invoice Cancel(string number)
    {
        var invoice = Changeable(GetInvoice(number), "makuleras");
        if (Paid(invoice) != 0)
            throw Fail(Codes.HasPayments, $"Faktura {number} har registrerade inbetalningar och kan inte makuleras");
        invoice.Cancelled = true;
        invoice.Balance = 0;
        if (invoice.Credit == true && _invoices.GetValueOrDefault(invoice.CreditInvoiceReference ?? "") is { } original
            && original.CreditInvoiceReference == invoice.DocumentNumber)
        {
            original.CreditInvoiceReference = CreditsOf(original).LastOrDefault()?.DocumentNumber;
            Touch(original);
        }
        return Touch(invoice);
    }

    /// <summary>Credits the invoice into a new credit invoice; the original is answered, referring to the new one.</summary>
    public Invoice Credit(string number)
    {
        var original = GetInvoice(number);
        if (original.Cancelled == true)
            throw Fail(Codes.DocumentCancelled, $"Faktura {number} är makulerad och kan inte krediteras");
        if (original.Credit == true)
            throw Fail(Codes.InvalidValue, $"Faktura {number} är en kreditfaktura och kan inte krediteras");
        if (CreditsOf(original).Sum(credit => -(credit.Total ?? 0)) >= (original.Total ?? 0))
            throw Fail(Codes.AlreadyCredited, $"Faktura {number} är redan krediterad");

        var credit = Clone(original);
        ClearComputed(credit);
        credit.DocumentNumber = NextNumber(_invoices.Keys);
        credit.Credit = true;
        credit.CreditInvoiceReference = original.DocumentNumber;
        credit.InvoiceDate = credit.DueDate = SwedishToday();
        foreach (var row in credit.InvoiceRows ?? [])
            row.Price = -row.Price;
        Prepare(credit, "invoice");
        _invoices[credit.DocumentNumber] = credit;
        original.CreditInvoiceReference = credit.DocumentNumber;
        return Touch(original);
    }

    /// <summary>
    /// No e-mail is sent in this stub: it only checks that some address exists and sets Sent,
    /// unlike Fortnox, which e-mails the invoice.
    /// </summary>
    public Invoice Email(string number)
    {
        var invoice = GetInvoice(number);
        if (invoice.Cancelled == true)
            throw Fail(Codes.DocumentCancelled, $"Faktura {number} är makulerad och kan inte skickas");
        var customer = _customers.GetValueOrDefault(invoice.CustomerNumber ?? "");
        _ = FirstText(invoice.EmailInformation?.EmailAddressTo, customer?.EmailInvoice, customer?.Email)
            ?? throw Fail(Codes.NoEmailAddress, $"Faktura {number} saknar e-postadress");
        invoice.Sent = true;
        return Touch(invoice);
    }

    public Invoice ExternalPrint(string number)
    {
        var invoice = GetInvoice(number);
        if (invoice.Cancelled == true)
            throw Fail(Codes.DocumentCancelled, $"Faktura {number} är makulerad");
        invoice.Sent = true;
        return Touch(invoice);
    }

    public byte[] PrintInvoice(string number)
    {
        var invoice = GetInvoice(number);
        var pdf = PdfRenderer.Render(this, invoice, invoice.Credit == true ? "Kreditfaktura" : "Faktura");
        invoice.Sent = true;
        Touch(invoice);
        return pdf;
    }

    /// <summary>
    /// Only externalinvoicereference1, lastmodified, sortby and sortorder are read, so a parameter
    /// such as filter is ignored here, while Fortnox narrows the invoice list by it.
    /// </summary>
    public IEnumerable<Invoice> ListInvoices(IQueryCollection query) => Sort(Filter(_invoices.Values, query), query).Select(Summary);

    /* === Invoice payments === */

    public InvoicePayment CreatePayment(InvoicePayment payment)
    {
        if (payment.InvoiceNumber is null)
            throw Fail(Codes.MissingField, "InvoiceNumber saknas");
        var invoice = _invoices.GetValueOrDefault(payment.InvoiceNumber.Value.ToString(CultureInfo.InvariantCulture))
            ?? throw Fail(Codes.DocumentNotFound, $"Kan inte hitta fakturan \"{payment.InvoiceNumber}\"");
        if (invoice.Cancelled == true)
            throw Fail(Codes.DocumentCancelled, $"Faktura {invoice.DocumentNumber} är makulerad");
        if (payment.Amount is null or 0m)
            throw Fail(Codes.MissingField, "Amount saknas");
        Require(payment.ModeOfPayment, "ModeOfPayment");
        var mode = Options.ModesOfPayments.FirstOrDefault(item => string.Equals(item.Code, payment.ModeOfPayment, StringComparison.OrdinalIgnoreCase))
            ?? throw Fail(Codes.UnknownRegisterValue, $"Betalsättet \"{payment.ModeOfPayment}\" finns inte");
        payment.PaymentDate ??= SwedishToday();
        ParseDate(payment.PaymentDate, "PaymentDate");
        foreach (var writeOff in payment.WriteOffs ?? [])
        {
            if (writeOff.Amount is null)
                throw Fail(Codes.MissingField, "WriteOffs.Amount saknas");
            if (!int.TryParse(writeOff.AccountNumber, out var account) || account is < 1000 or > 9999)
                throw Fail(Codes.InvalidValue, $"Ogiltigt konto \"{writeOff.AccountNumber}\" för avskrivning");
        }

        var applied = payment.Amount.Value + (payment.WriteOffs ?? []).Sum(writeOff => writeOff.Amount!.Value);
        var balance = invoice.Balance ?? 0;
        if (balance == 0)
            throw Fail(Codes.AmountExceedsBalance, $"Faktura {invoice.DocumentNumber} är redan slutbetald");
        if (Math.Sign(applied) != Math.Sign(balance) || Math.Abs(applied) > Math.Abs(balance))
            throw Fail(Codes.AmountExceedsBalance, $"Beloppet {applied:0.00} stämmer inte med fakturans saldo {balance:0.00}");

        payment.Number = NextNumber(_payments.Keys);
        payment.ModeOfPayment = mode.Code;
        payment.ModeOfPaymentAccount = mode.AccountNumber;
        payment.Currency = invoice.Currency;
        payment.CurrencyRate = invoice.CurrencyRate;
        payment.CurrencyUnit = invoice.CurrencyUnit;
        payment.AmountCurrency ??= invoice.Currency == "SEK" ? payment.Amount : Round2(payment.Amount.Value * (invoice.CurrencyUnit ?? 1) / (invoice.CurrencyRate ?? 1));
        payment.InvoiceCustomerNumber = invoice.CustomerNumber;
        payment.InvoiceCustomerName = invoice.CustomerName;
        payment.InvoiceTotal = invoice.Total;
        payment.Booked = false;
        payment.Source = "manual";
        payment.VoucherNumber = payment.VoucherSeries = payment.VoucherYear = null;
        _payments[payment.Number] = payment;

        Compute(invoice);
        Touch(invoice);
        return payment;
    }

    /// <summary>
    /// As with invoices, booking here only assigns a number from a per-year counter in series C and
    /// posts no voucher rows, unlike Fortnox, which books the payment in its accounting.
    /// </summary>
    public InvoicePayment BookkeepPayment(string number)
    {
        var payment = _payments.GetValueOrDefault(number)
            ?? throw new FortnoxException(404, Codes.PaymentNotFound, $"Kan inte hitta inbetalningen \"{number}\"");
        if (payment.Booked == true)
            throw Fail(Codes.AlreadyBooked, $"Inbetalning {number} är redan bokförd");
        if (_invoices.GetValueOrDefault(payment.InvoiceNumber?.ToString() ?? "") is not { Booked: true })
            throw Fail(Codes.InvoiceNotBooked, $"Faktura {payment.InvoiceNumber} måste bokföras innan inbetalningen kan bokföras");
        var year = YearOf(payment.PaymentDate);
        payment.Booked = true;
        (payment.VoucherSeries, payment.VoucherNumber, payment.VoucherYear) = NextVoucher("C", year);
        return payment;
    }

    public IEnumerable<InvoicePayment> ListPayments(IQueryCollection query)
    {
        var invoiceNumber = query["invoicenumber"].ToString();
        return _payments.Values
            .Where(payment => invoiceNumber.Length == 0 || payment.InvoiceNumber?.ToString(CultureInfo.InvariantCulture) == invoiceNumber)
            .OrderBy(payment => NumberKey(payment.Number));
    }

    /* === Orders === */

    public Order GetOrder(string number) =>
        _orders.GetValueOrDefault(number) ?? throw new FortnoxException(404, Codes.DocumentNotFound, $"Kan inte hitta ordern \"{number}\"");

    public Order CreateOrder(Order order)
    {
        ClearComputed(order);
        order.InvoiceReference = null;
        order.DocumentNumber = NewDocumentNumber(order.DocumentNumber, _orders.Keys);
        Prepare(order, "order");
        return _orders[order.DocumentNumber] = order;
    }

    public Order CancelOrder(string number)
    {
        var order = OpenOrder(number);
        order.Cancelled = true;
        return Touch(order);
    }

    /// <summary>Turns the order into an invoice (same customer, fields and rows) and links the two.</summary>
    public Invoice CreateInvoiceFromOrder(string number)
    {
        var order = OpenOrder(number);
        var invoice = JsonSerializer.Deserialize<Invoice>(JsonSerializer.Serialize(order, Json), Json)!;
        ClearComputed(invoice);
        invoice.DocumentNumber = NextNumber(_invoices.Keys);
        invoice.InvoiceDate = SwedishToday();
        invoice.DueDate = null;
        invoice.OrderReference = order.DocumentNumber;
        invoice.InvoiceRows = (order.OrderRows ?? []).Select(row =>
        {
            var copy = Clone(row);
            copy.OrderedQuantity = null;
            return copy;
        }).ToList();
        Prepare(invoice, "invoice");
        _invoices[invoice.DocumentNumber] = invoice;
        order.InvoiceReference = invoice.DocumentNumber;
        Touch(order);
        return invoice;
    }

    public byte[] PrintOrder(string number)
    {
        var order = GetOrder(number);
        var pdf = PdfRenderer.Render(this, order, "Order");
        order.Sent = true;
        Touch(order);
        return pdf;
    }

    /// <summary>
    /// As with invoices, only the reference, lastmodified and sort parameters are applied; Fortnox
    /// also filters orders by other parameters, such as filter, which this stub ignores.
    /// </summary>
    public IEnumerable<Order> ListOrders(IQueryCollection query) => Sort(Filter(_orders.Values, query), query).Select(Summary);

    private Order OpenOrder(string number)
    {
        var order = GetOrder(number);
        if (order.Cancelled == true)
            throw Fail(Codes.DocumentCancelled, $"Order {number} är makulerad");
        if (order.InvoiceReference is not null)
            throw Fail(Codes.OrderInvoiced, $"Order {number} är redan fakturerad (faktura {order.InvoiceReference})");
        return order;
    }

    /* === Documents: defaults from the customer and the registers, validation, totals === */

    private void Prepare(SalesDocument document, string templateType)
    {
        Require(document.CustomerNumber, "CustomerNumber");
        document.CustomerNumber = document.CustomerNumber.Trim();
        var customer = _customers.GetValueOrDefault(document.CustomerNumber)
            ?? throw Fail(Codes.CustomerNotFound, $"Kan inte hitta kunden \"{document.CustomerNumber}\"");

        document.CustomerName ??= customer.Name;
        if (document.Address1 is null && document.ZipCode is null && document.City is null)
            (document.Address1, document.Address2, document.ZipCode, document.City) = (customer.Address1, customer.Address2, customer.ZipCode, customer.City);
        if (document.DeliveryName is null && document.DeliveryAddress1 is null && document.DeliveryCity is null)
            (document.DeliveryName, document.DeliveryAddress1, document.DeliveryAddress2, document.DeliveryZipCode, document.DeliveryCity) =
                (customer.DeliveryName, customer.DeliveryAddress1, customer.DeliveryAddress2, customer.DeliveryZipCode, customer.DeliveryCity);
        document.Phone1 ??= customer.Phone1;
        document.VATType ??= customer.VATType ?? "SEVAT";
        document.VATIncluded ??= false;
        document.Language = (document.Language ?? "SV").ToUpperInvariant();
        OneOf(document.Language, "Language", "SV", "EN");

        document.Currency = (document.Currency ?? customer.Currency ?? "SEK").ToUpperInvariant();
        var currency = FindCurrency(document.Currency);
        document.CurrencyRate ??= document.Currency == "SEK" ? 1 : currency.SellRate ?? 1;
        document.CurrencyUnit ??= document.Currency == "SEK" ? 1 : currency.Unit ?? 1;

        document.TermsOfPayment ??= customer.TermsOfPayment ?? Options.Company.DefaultTermsOfPayment;
        var terms = FindTerms(document.TermsOfPayment);
        if (document.PrintTemplate is not null && !PrintTemplates(templateType).Any(template => template.Template == document.PrintTemplate))
            throw Fail(Codes.UnknownRegisterValue, $"Utskriftsmallen \"{document.PrintTemplate}\" finns inte");

        document.Date ??= SwedishToday();
        var date = ParseDate(document.Date, templateType == "order" ? "OrderDate" : "InvoiceDate");
        if (document.DeliveryDate is not null)
            ParseDate(document.DeliveryDate, "DeliveryDate");
        if (document is Invoice invoice)
        {
            invoice.DueDate ??= date.AddDays(terms.Days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (ParseDate(invoice.DueDate, "DueDate") < date)
                throw Fail(Codes.InvalidValue, "DueDate can't be before InvoiceDate");
            invoice.InvoiceType ??= "INVOICE";
            invoice.Credit ??= false;
            invoice.Booked ??= false;
            invoice.AccountingMethod = Options.FinancialYears.FirstOrDefault(year => ParseDate(year.FromDate, "FromDate") <= date && date <= ParseDate(year.ToDate, "ToDate"))?.AccountingMethod ?? "ACCRUAL";
        }

        var emailTo = FirstText(customer.EmailInvoice, customer.Email);
        if (emailTo is not null && string.IsNullOrWhiteSpace(document.EmailInformation?.EmailAddressTo))
            (document.EmailInformation ??= new()).EmailAddressTo = emailTo;

        document.Rows ??= [];
        foreach (var row in document.Rows)
            PrepareRow(row, document is Order);
        document.Cancelled ??= false;
        document.Sent ??= false;
        Compute(document);
        Touch(document);
    }

    private void PrepareRow(DocumentRow row, bool isOrder)
    {
        if (!string.IsNullOrWhiteSpace(row.ArticleNumber))
        {
            var article = _articles.GetValueOrDefault(row.ArticleNumber.Trim())
                ?? throw Fail(Codes.ArticleNotFound, $"Kan inte hitta artikeln \"{row.ArticleNumber}\"");
            row.ArticleNumber = article.ArticleNumber;
            row.Description ??= article.Description;
            row.Price ??= article.SalesPrice ?? 0;
            row.VAT ??= article.VAT;
            row.Unit ??= article.Unit;
            row.AccountNumber ??= article.SalesAccount;
        }
        if (row.Unit is not null && FindUnit(row.Unit) is null)
            throw Fail(Codes.UnknownRegisterValue, $"Enheten \"{row.Unit}\" finns inte");
        if (isOrder)
        {
            row.OrderedQuantity ??= row.DeliveredQuantity;
            row.DeliveredQuantity ??= row.OrderedQuantity;
            row.OrderedQuantity = FormatQuantity(row.OrderedQuantity, "OrderedQuantity");
        }
        row.DeliveredQuantity = FormatQuantity(row.DeliveredQuantity, "DeliveredQuantity");
        if (row.DiscountType is not null)
            OneOf(row.DiscountType = row.DiscountType.ToUpperInvariant(), "DiscountType", "AMOUNT", "PERCENT");
        if (row.Price is null)
            return;
        row.VAT = CheckVat(row.VAT ?? 25m);
        if (row.AccountNumber is { } account && account is < 1000 or > 9999)
            throw Fail(Codes.InvalidValue, $"Ogiltigt konto {account}");
        row.AccountNumber ??= PreDefined(row.VAT switch { 25m => "SALES_MP1", 12m => "SALES_MP2", 6m => "SALES_MP3", _ => "SALES_MP0" });
    }

    /// <summary>Totals per VAT rate from the rows, as Fortnox sums them: each row rounded, VAT rounded per rate.</summary>
    private void Compute(SalesDocument document)
    {
        var inclusive = document.VATIncluded == true;
        var reverse = ReverseVatTypes.Contains(document.VATType);
        var bases = new Dictionary<decimal, decimal>();
        var rowId = 1;
        foreach (var row in document.Rows ?? [])
        {
            row.RowId = rowId++;
            if (row.Price is not { } price)
                continue;
            if (reverse)
                row.VAT = 0;
            var rate = row.VAT ?? 0;
            var amount = price * ParseQuantity(row.DeliveredQuantity);
            amount = row.DiscountType == "PERCENT" ? amount * (1 - (row.Discount ?? 0) / 100m) : amount - (row.Discount ?? 0);
            row.Total = Round2(amount);
            row.PriceExcludingVAT = inclusive ? Round2(price * 100m / (100m + rate)) : price;
            row.TotalExcludingVAT = inclusive ? Round2(row.Total.Value * 100m / (100m + rate)) : row.Total;
            bases[rate] = bases.GetValueOrDefault(rate) + row.Total.Value;
        }

        var vat = bases.Sum(group => Round2(group.Value * group.Key / ((inclusive ? 100m + group.Key : 100m))));
        var net = bases.Values.Sum() - (inclusive ? vat : 0);
        document.Net = document.Gross = net;
        document.TotalVAT = vat;
        var total = document.Gross.Value + document.TotalVAT.Value;
        document.RoundOff = Options.RoundOffToWholeKronor && document.Currency == "SEK" ? Math.Round(total, 0, MidpointRounding.AwayFromZero) - total : 0;
        document.Total = total + document.RoundOff;

        if (document is not Invoice invoice)
            return;
        invoice.TotalToPay = invoice.Total;
        invoice.OCR = Ocr(invoice.DocumentNumber);
        if (invoice.Cancelled == true)
            return;
        var payments = _payments.Values.Where(payment => payment.InvoiceNumber?.ToString(CultureInfo.InvariantCulture) == invoice.DocumentNumber).ToList();
        invoice.Balance = invoice.TotalToPay - payments.Sum(payment => payment.Amount + (payment.WriteOffs ?? []).Sum(writeOff => writeOff.Amount ?? 0));
        invoice.FinalPayDate = invoice.Balance == 0 && payments.Count > 0 ? payments.Max(payment => payment.PaymentDate) : null;
    }

    private static void ClearComputed(SalesDocument document)
    {
        document.Net = document.Gross = document.TotalVAT = document.RoundOff = document.Total = null;
        document.Cancelled = document.Sent = null;
        if (document is not Invoice invoice)
            return;
        invoice.TotalToPay = invoice.Balance = null;
        invoice.Booked = invoice.Credit = null;
        invoice.FinalPayDate = invoice.OCR = invoice.AccountingMethod = invoice.OrderReference = null;
        invoice.VoucherNumber = invoice.VoucherSeries = invoice.VoucherYear = null;
    }

    private Invoice Changeable(Invoice invoice, string verb)
    {
        if (invoice.Booked == true)
            throw Fail(Codes.DocumentBooked, $"Faktura {invoice.DocumentNumber} är bokförd och kan inte {verb}");
        if (invoice.Cancelled == true)
            throw Fail(Codes.DocumentCancelled, $"Faktura {invoice.DocumentNumber} är makulerad och kan inte {verb}");
        return invoice;
    }

    private IEnumerable<Invoice> CreditsOf(Invoice original) =>
        _invoices.Values.Where(invoice => invoice.Credit == true && invoice.Cancelled != true && invoice.CreditInvoiceReference == original.DocumentNumber)
            .OrderBy(invoice => NumberKey(invoice.DocumentNumber));

    private decimal Paid(Invoice invoice) => (invoice.TotalToPay ?? 0) - (invoice.Balance ?? invoice.TotalToPay ?? 0);

    private int YearOf(string date)
    {
        var day = ParseDate(date, "date");
        return Options.FinancialYears.FirstOrDefault(year => ParseDate(year.FromDate, "FromDate") <= day && day <= ParseDate(year.ToDate, "ToDate"))?.Id
            ?? throw Fail(Codes.NoFinancialYear, $"Det finns inget räkenskapsår för {date}");
    }

    private (string Series, string Number, string Year) NextVoucher(string series, int year)
    {
        var key = series + year;
        _vouchers[key] = _vouchers.GetValueOrDefault(key) + 1;
        return (series, _vouchers[key].ToString(CultureInfo.InvariantCulture), year.ToString(CultureInfo.InvariantCulture));
    }

    private static IEnumerable<T> Filter<T>(IEnumerable<T> documents, IQueryCollection query) where T : SalesDocument
    {
        string Get(string name) => query[name].ToString().Trim();
        var reference1 = Get("externalinvoicereference1");
        var modified = Get("lastmodified") is { Length: > 0 } modifiedText ? ParseTimestamp(modifiedText) : DateTime.MinValue;
        return documents
            .Where(document => reference1.Length == 0 || string.Equals(document.ExternalInvoiceReference1?.Trim(), reference1, StringComparison.OrdinalIgnoreCase))
            .Where(document => document.LastModifiedUtc >= modified);
    }

    /// <summary>A list item: the document without its rows and e-mail block, as Fortnox lists are shorter than the documents.</summary>
    private static T Summary<T>(T document) where T : SalesDocument
    {
        var summary = Clone(document);
        summary.Rows = null;
        summary.EmailInformation = null;
        return summary;
    }

    /// <summary>
    /// Only ascending order and sorting by document number or lastmodified are accepted, and
    /// anything else fails with InvalidValue; Fortnox also accepts sortorder=descending and sorting
    /// by other fields.
    /// </summary>
    private static IEnumerable<T> Sort<T>(IEnumerable<T> documents, IQueryCollection query) where T : SalesDocument
    {
        if (query["sortorder"].ToString().ToLowerInvariant() is not ("" or "ascending"))
            throw Fail(Codes.InvalidValue, "Unknown sortorder " + query["sortorder"]);
        Func<T, IComparable> key = query["sortby"].ToString().ToLowerInvariant() switch
        {
            "" => document => NumberKey(document.DocumentNumber),
            "lastmodified" => document => document.LastModifiedUtc,
            var other => throw Fail(Codes.InvalidValue, "Unknown sortby " + other)
        };
        return documents.OrderBy(key).ThenBy(document => NumberKey(document.DocumentNumber));
    }

    /* === Helpers === */

    private T Touch<T>(T document) where T : SalesDocument
    {
        document.LastModifiedUtc = DateTime.UtcNow;
        return document;
    }

    private Unit FindUnit(string code) => _units.FirstOrDefault(unit => string.Equals(unit.Code, code, StringComparison.OrdinalIgnoreCase));

    private Currency FindCurrency(string code) =>
        Options.Currencies.FirstOrDefault(currency => string.Equals(currency.Code, code, StringComparison.OrdinalIgnoreCase))
            ?? throw Fail(Codes.UnknownRegisterValue, $"Valutan \"{code}\" finns inte");

    private TermsOfPayment FindTerms(string code) =>
        Options.TermsOfPayments.FirstOrDefault(terms => string.Equals(terms.Code, code, StringComparison.OrdinalIgnoreCase))
            ?? throw Fail(Codes.UnknownRegisterValue, $"Betalningsvillkoret \"{code}\" finns inte");

    private int? PreDefined(string name) => Options.PreDefinedAccounts.FirstOrDefault(account => account.Name == name)?.Account;

    private static decimal CheckVat(decimal rate) =>
        VatRates.Contains(rate) ? decimal.Truncate(rate) : throw Fail(Codes.InvalidVat, $"Momssatsen {rate.ToString(CultureInfo.InvariantCulture)} är inte tillåten (25, 12, 6 eller 0)");

    private static string FormatQuantity(string quantity, string field) =>
        quantity is null ? "0.00" : ParseQuantity(quantity, field).ToString("0.00##", CultureInfo.InvariantCulture);

    private static decimal ParseQuantity(string quantity, string field = "quantity") =>
        quantity is null ? 0 : decimal.TryParse(quantity.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? value : throw Fail(Codes.InvalidValue, $"{field} \"{quantity}\" är inte ett tal");

    private static DateTime ParseDate(string text, string field) =>
        DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date : throw Fail(Codes.InvalidValue, $"{field} \"{text}\" är inte ett datum (yyyy-MM-dd)");

    /// <summary>lastmodified is Swedish local time, "yyyy-MM-dd HH:mm" (seconds and a bare date are accepted too).</summary>
    private static DateTime ParseTimestamp(string text) =>
        DateTime.TryParseExact(text, ["yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var local)
            ? TimeZoneInfo.ConvertTimeToUtc(local, Sweden)
            : throw Fail(Codes.InvalidValue, $"lastmodified \"{text}\" är inte en tidpunkt (yyyy-MM-dd HH:mm)");

    private static string NewDocumentNumber(string requested, IEnumerable<string> used)
    {
        if (string.IsNullOrWhiteSpace(requested))
            return NextNumber(used);
        requested = requested.Trim();
        if (!requested.All(char.IsAsciiDigit))
            throw Fail(Codes.InvalidValue, $"DocumentNumber \"{requested}\" måste vara ett heltal");
        return used.Contains(requested, StringComparer.OrdinalIgnoreCase) ? throw Fail(Codes.NumberInUse, $"Dokumentnummer {requested} används redan") : requested;
    }

    private static string NextNumber(IEnumerable<string> used) =>
        (used.Select(NumberKey).DefaultIfEmpty(0).Max() + 1).ToString(CultureInfo.InvariantCulture);

    private static long NumberKey(string number) => long.TryParse(number, out var value) ? value : 0;

    /// <summary>The document number followed by its Luhn (modulus 10) check digit.</summary>
    private static string Ocr(string number)
    {
        var digits = new string((number ?? "").Where(char.IsAsciiDigit).ToArray());
        var sum = digits.Reverse().Select((digit, index) => (digit - '0') * (index % 2 == 0 ? 2 : 1)).Sum(value => value > 9 ? value - 9 : value);
        return digits + (10 - sum % 10) % 10;
    }

    private static decimal Round2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    private static string FirstText(params string[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

    private static void Require(string value, string field)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw Fail(Codes.MissingField, $"{field} saknas (obligatoriskt fält)");
    }

    private static void OneOf(string value, string field, params string[] allowed)
    {
        if (!allowed.Contains(value))
            throw Fail(Codes.InvalidValue, $"Ogiltigt värde \"{value}\" för {field} (tillåtna: {string.Join(", ", allowed)})");
    }

    private static FortnoxException Fail(int code, string message) => new(400, code, message);

    /// <summary>Copies the properties the change sets (non-null) onto the record, except the named ones.</summary>
    private static void Merge<T>(T target, T changes, params string[] except)
    {
        foreach (var property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            if (property.CanWrite && !except.Contains(property.Name) && property.GetValue(changes) is { } value
                && property.GetCustomAttribute<System.Text.Json.Serialization.JsonIgnoreAttribute>() is null)
                property.SetValue(target, value);
    }

    private static TimeZoneInfo FindSweden()
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById("Europe/Stockholm");
        }
        catch (TimeZoneNotFoundException)
        {
            return TimeZoneInfo.Utc;
        }
    }
}

/// <summary>Reads a number where a text is expected (e.g. "DeliveredQuantity": 2), as Fortnox accepts both.</summary>
public sealed class LenientStringConverter : System.Text.Json.Serialization.JsonConverter<string>
{
    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => reader.TokenType switch
    {
        JsonTokenType.String => reader.GetString(),
        JsonTokenType.Number => System.Text.Encoding.UTF8.GetString(reader.ValueSpan),
        JsonTokenType.True or JsonTokenType.False => reader.GetBoolean().ToString().ToLowerInvariant(),
        JsonTokenType.Null => null,
        _ => throw new JsonException("Expected a text value")
    };

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) => writer.WriteStringValue(value);
}
