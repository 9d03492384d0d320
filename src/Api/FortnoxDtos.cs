using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Api;

/// <summary>
/// Lenient converter: accepterar både tal och strängar i Fortnox svar.
/// Fortnox skickar ofta numeriska fält som strängar (t.ex. "Account": "3308").
/// Avrundar decimaltal till heltal (t.ex. 1102.00).
/// </summary>
public class FortnoxLenientIntConverter : JsonConverter<int?>
{
    public override int? ReadJson(JsonReader reader, Type objectType, int? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        var token = Newtonsoft.Json.Linq.JToken.Load(reader);
        return token.Type switch
        {
            Newtonsoft.Json.Linq.JTokenType.Integer => token.Value<int>(),
            Newtonsoft.Json.Linq.JTokenType.Float => (int)Math.Round(token.Value<decimal>(), MidpointRounding.AwayFromZero),
            Newtonsoft.Json.Linq.JTokenType.String when decimal.TryParse(token.Value<string>(), NumberStyles.Number, CultureInfo.InvariantCulture, out var number) => (int)Math.Round(number, MidpointRounding.AwayFromZero),
            _ => null
        };
    }

    public override void WriteJson(JsonWriter writer, int? value, JsonSerializer serializer)
    {
        if (value.HasValue)
            writer.WriteValue(value.Value);
        else
            writer.WriteNull();
    }
}

/// <summary>Lenient converter för decimaltal (accepterar både tal och strängar).</summary>
public class FortnoxLenientDecimalConverter : JsonConverter<decimal?>
{
    public override decimal? ReadJson(JsonReader reader, Type objectType, decimal? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        var token = Newtonsoft.Json.Linq.JToken.Load(reader);
        return token.Type switch
        {
            Newtonsoft.Json.Linq.JTokenType.Integer or Newtonsoft.Json.Linq.JTokenType.Float => token.Value<decimal>(),
            Newtonsoft.Json.Linq.JTokenType.String when decimal.TryParse(token.Value<string>(), NumberStyles.Number, CultureInfo.InvariantCulture, out var number) => number,
            _ => null
        };
    }

    public override void WriteJson(JsonWriter writer, decimal? value, JsonSerializer serializer)
    {
        if (value.HasValue)
            writer.WriteValue(value.Value);
        else
            writer.WriteNull();
    }
}

/// <summary>
/// Lenient converter: accepterar både bool och 0/1 eller strängarna "Y"/"N" i Fortnox svar.
/// </summary>
public class FortnoxLenientBoolConverter : JsonConverter<bool?>
{
    public override bool? ReadJson(JsonReader reader, Type objectType, bool? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        var token = Newtonsoft.Json.Linq.JToken.Load(reader);
        switch (token.Type)
        {
            case Newtonsoft.Json.Linq.JTokenType.Boolean:
                return token.Value<bool>();
            case Newtonsoft.Json.Linq.JTokenType.Integer:
                return token.Value<long>() != 0;
            case Newtonsoft.Json.Linq.JTokenType.String:
                var text = token.Value<string>()?.Trim();
                if (bool.TryParse(text, out var parsed))
                    return parsed;
                if (text == "Y")
                    return true;
                if (text == "N")
                    return false;
                return null;
        }

        return null;
    }

    public override void WriteJson(JsonWriter writer, bool? value, JsonSerializer serializer)
    {
        if (value.HasValue)
            writer.WriteValue(value.Value);
        else
            writer.WriteNull();
    }
}

/// <summary>
/// Fortnox <c>MetaInformation</c>-block.
/// </summary>
public class FortnoxMetaInformation
{
    [JsonProperty("@TotalResources")]
    public int? TotalResources { get; set; }

    [JsonProperty("@TotalPages")]
    public int? TotalPages { get; set; }

    [JsonProperty("@CurrentPage")]
    public int? CurrentPage { get; set; }
}

/// <summary>
/// Fortnox felsvar.
/// </summary>
public class FortnoxErrorInformation
{
    public int? Error { get; set; }
    public string? Message { get; set; }
    public int? Code { get; set; }
}

// === OAuth ===

/// <summary>
/// Svar från Fortnox token-endpoint (authorization_code och refresh_token).
/// </summary>
public class FortnoxTokenResponse
{
    [JsonProperty("access_token")]
    public string? AccessToken { get; set; }

    [JsonProperty("refresh_token")]
    public string? RefreshToken { get; set; }

    [JsonProperty("scope")]
    public string? Scope { get; set; }

    [JsonProperty("expires_in")]
    public int ExpiresIn { get; set; }

    [JsonProperty("token_type")]
    public string? TokenType { get; set; }
}

/// <summary>
/// Fortnox felsvar från token-endpoint (<c>error</c> + <c>error_description</c>).
/// </summary>
public class FortnoxTokenError
{
    [JsonProperty("error")]
    public string? Error { get; set; }

    [JsonProperty("error_description")]
    public string? ErrorDescription { get; set; }
}

// === Settings / companyinformation (read-only) ===

/// <summary>
/// En rad i <c>/3/companyinformation</c>.
/// </summary>
public class FortnoxCompanyInformation
{
    public string? CompanyName { get; set; }
    public string? OrganizationNumber { get; set; }
    public int? DatabaseNumber { get; set; }
    public string? CountryCode { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? ZipCode { get; set; }
}

/// <summary>
/// Fortnox <c>CompanySettings</c>-root (<c>/3/settings/company</c>).
/// </summary>
public class FortnoxCompanySettings
{
    public string? Name { get; set; }
    public string? OrganizationNumber { get; set; }
    public string? VATNumber { get; set; }
    public string? CountryCode { get; set; }
    public string? Email { get; set; }
    public bool? TaxEnabled { get; set; }
}

/// <summary>
/// En rad i <c>/3/financialyears</c>.
/// </summary>
public class FortnoxFinancialYear
{
    public int? Id { get; set; }
    public string? FromDate { get; set; }
    public string? ToDate { get; set; }
    public string? AccountingMethod { get; set; }
    public string? AccountChartType { get; set; }
}

/// <summary>
/// En rad i <c>/3/termsofpayments</c>.
/// </summary>
public class FortnoxTermsOfPayment
{
    public string? Code { get; set; }
    public string? Description { get; set; }
}

/// <summary>
/// En rad i <c>/3/modesofpayments</c>.
/// </summary>
public class FortnoxModeOfPayment
{
    public string? Code { get; set; }
    public string? Description { get; set; }
    public int? AccountNumber { get; set; }
}

/// <summary>
/// En rad i <c>/3/currencies</c> (kräver scope <c>currency</c>).
/// </summary>
public class FortnoxCurrency
{
    public string? Code { get; set; }
    public string? Description { get; set; }
    public decimal? BuyRate { get; set; }
    public decimal? SellRate { get; set; }
    public decimal? Unit { get; set; }
}

/// <summary>
/// En rad i <c>/3/units</c>.
/// </summary>
public class FortnoxUnit
{
    public string? Code { get; set; }
    public string? Description { get; set; }
    public string? CodeEnglish { get; set; }
}

/// <summary>
/// En utskriftsmall i Fortnox.
/// </summary>
public class FortnoxPrintTemplate
{
    public string? Name { get; set; }
    public string? Template { get; set; }
}

/// <summary>
/// En fördefinierad kontokategori (<c>/3/predefinedaccounts</c>, kräver scope <c>bookkeeping</c>).
/// </summary>
public class FortnoxPreDefinedAccount
{
    public string? Name { get; set; }
    public int? Account { get; set; }
}

/// <summary>
/// Standardleveranssätt för kundens dokument (delmängd).
/// </summary>
public class FortnoxDefaultDeliveryTypes
{
    public string? Invoice { get; set; }
}

/// <summary>
/// En kund i Fortnox (delmängd av <c>/3/customers</c>-resursen som pluginet visar).
/// </summary>
public class FortnoxCustomer
{
    /// <summary>
    /// Kundnummer.
    /// </summary>
    public string? CustomerNumber { get; set; }

    public string? Name { get; set; } // OBLIGATORISK
    public string? Type { get; set; } // PRIVATE | COMPANY
    public string? VATType { get; set; } // SEVAT | SEREVERSEDVAT | EUVAT | EUREVERSEDVAT | EXPORT
    public string? VATNumber { get; set; }
    public string? OrganisationNumber { get; set; }
    public string? Address1 { get; set; }
    public string? Address2 { get; set; }
    public string? ZipCode { get; set; }
    public string? City { get; set; }
    public string? CountryCode { get; set; } // ISO 3166-1 alpha-2 (t.ex. SE)
    public string? Country { get; set; }
    public string? Email { get; set; }
    public string? EmailInvoice { get; set; }
    public string? Phone1 { get; set; }
    public string? Currency { get; set; } // ISO 4217 (t.ex. SEK, EUR)
    public string? DeliveryName { get; set; }
    public string? DeliveryAddress1 { get; set; }
    public string? DeliveryAddress2 { get; set; }
    public string? DeliveryZipCode { get; set; }
    public string? DeliveryCity { get; set; }
    public string? DeliveryCountryCode { get; set; }
    public string? Comments { get; set; }
    public bool? Active { get; set; }
    public string? SalesAccount { get; set; }
    public string? TermsOfPayment { get; set; } // kod från /3/termsofpayments
    public FortnoxDefaultDeliveryTypes? DefaultDeliveryTypes { get; set; }
}
