/*
 * Tests the VAT and row rules of FortnoxInvoiceBuilder on orders written straight into the shop's
 * repositories, without going through checkout. SeedOrderAsync writes a billing address, an order
 * whose subtotal, tax and total come from the item pairs, and one product and order item per pair.
 * Each test then calls DecideVatAsync, BuildAsync or BuildCreditRows and inspects the chosen VAT
 * type, the rows, the warnings and the failed step. Settings fixes gross tax mode and custom-line
 * items, with OSS switched on per test.
 */
using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using MelveVo.Plugin.Misc.FortnoxIntegration.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Directory;
using Xunit;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Tests;

/// <summary>
/// The export rules of the invoice builder, over orders in the stand-in's SQLite tables
/// </summary>
public class InvoiceBuilderTests
{
    /// <summary>
    /// Store passed to BuildAsync; it is never saved, and the seeded orders use StoreId 1.
    /// </summary>
    private static readonly Store Shop = new() { Name = "Shop" };

    private static FortnoxIntegrationSettings Settings(bool useOss = false) => new()
    {
        TaxMode = TaxMode.Gross,
        ItemSyncMode = ItemSyncMode.CustomLines,
        UseOss = useOss
    };

    /// <summary>
    /// Returns the existing country for the ISO code, or inserts a published one named after the
    /// code, so any code a test uses resolves to an id.
    /// </summary>
    private static async Task<int> GetCountryIdAsync(IServiceProvider services, string code)
    {
        var country = await services.GetRequiredService<ICountryService>().GetCountryByTwoLetterIsoCodeAsync(code);
        if (country is not null)
            return country.Id;

        country = new Country { Name = code, TwoLetterIsoCode = code, Published = true };
        await services.GetRequiredService<IRepository<Country>>().InsertAsync(country);
        return country.Id;
    }

    /// <summary>
    /// An order with one item per (excl, incl) pair; the total is what the items, the discount and the adjustment make
    /// </summary>
    private static async Task<Order> SeedOrderAsync(IServiceProvider services, string countryCode, string vatNumber,
        (decimal Excl, decimal Incl)[] items, decimal discountExcl = 0, decimal discountIncl = 0, decimal totalAdjustment = 0)
    {
        var address = new Address
        {
            FirstName = "Anna",
            LastName = "Svensson",
            Email = "anna@example.com",
            Address1 = "Storgatan 1",
            ZipPostalCode = "11122",
            City = "Stockholm",
            CountryId = await GetCountryIdAsync(services, countryCode)
        };
        await services.GetRequiredService<IRepository<Address>>().InsertAsync(address);

        // Totals follow the items. With (80, 100) and (89.29, 100) and a discount of 16.93/20, tax
        // is 20 + 10.71 - 3.07 = 27.64 and the total is 200 - 20 = 180. totalAdjustment changes
        // only OrderTotal, so the rows no longer add up to it.
        var order = new Order
        {
            StoreId = 1,
            CustomOrderNumber = "1001",
            BillingAddressId = address.Id,
            VatNumber = vatNumber,
            OrderSubtotalExclTax = items.Sum(item => item.Excl),
            OrderSubtotalInclTax = items.Sum(item => item.Incl),
            OrderSubTotalDiscountExclTax = discountExcl,
            OrderSubTotalDiscountInclTax = discountIncl,
            OrderTax = items.Sum(item => item.Incl - item.Excl) - (discountIncl - discountExcl),
            OrderTotal = items.Sum(item => item.Incl) - discountIncl + totalAdjustment,
            CreatedOnUtc = DateTime.UtcNow
        };
        await services.GetRequiredService<IRepository<Order>>().InsertAsync(order);

        foreach (var (excl, incl) in items)
        {
            // Each pair gets its own product and a line of quantity 1, so unit and line prices are
            // equal.
            var product = new Product { Name = "Product", Sku = "SKU-" + excl, IsShipEnabled = true };
            await services.GetRequiredService<IRepository<Product>>().InsertAsync(product);
            await services.GetRequiredService<IRepository<OrderItem>>().InsertAsync(new OrderItem
            {
                OrderId = order.Id,
                ProductId = product.Id,
                Quantity = 1,
                PriceExclTax = excl,
                PriceInclTax = incl,
                UnitPriceExclTax = excl,
                UnitPriceInclTax = incl
            });
        }

        return order;
    }

    /// <summary>
    /// Cases: a Swedish buyer takes the domestic type; a German buyer with a VAT number at 0% is
    /// reverse charged; a German consumer at 19% takes the EU type only with OSS on, and the
    /// domestic type otherwise; a US buyer at 0% takes the export type.
    /// </summary>
    [Theory]
    [InlineData("SE", null, 25, false, FortnoxIntegrationDefaults.VatTypeSe)]
    [InlineData("DE", "DE123456789", 0, false, FortnoxIntegrationDefaults.VatTypeEuReversed)]
    [InlineData("DE", null, 19, true, FortnoxIntegrationDefaults.VatTypeEu)]
    [InlineData("DE", null, 19, false, FortnoxIntegrationDefaults.VatTypeSe)]
    [InlineData("US", null, 0, false, FortnoxIntegrationDefaults.VatTypeExport)]
    public async Task DecideVat_ChoosesTheVatTypeFromCountryBuyerAndTax(string country, string? vatNumber, int rate, bool useOss, string expected)
    {
        await using var shop = await ShopHost.StartAsync();
        var services = shop.Scope.ServiceProvider;
        // One item at 100 net and 100 + rate gross, so the rate column is the item's tax
        // percentage.
        var order = await SeedOrderAsync(services, country, vatNumber, new[] { (100m, 100m + rate) });

        var decision = await services.GetRequiredService<FortnoxInvoiceBuilder>().DecideVatAsync(order, Settings(useOss));

        Assert.Equal(expected, decision.VatType);
    }

    [Fact]
    public async Task Build_TaxMappingOverridesTheDecision_AndReverseChargeNeedsAVatNumber()
    {
        await using var shop = await ShopHost.StartAsync();
        var services = shop.Scope.ServiceProvider;
        var order = await SeedOrderAsync(services, "DE", null, new[] { (100m, 119m) });
        // A mapping for Germany with any customer type forces reverse charge over what OSS would
        // choose; with no VAT number on the order, the build must fail at the Tax step and produce
        // no invoice.
        await services.GetRequiredService<IRepository<FortnoxTaxMapping>>().InsertAsync(new FortnoxTaxMapping
        {
            StoreId = order.StoreId,
            CountryId = await GetCountryIdAsync(services, "DE"),
            CustomerType = CustomerType.Any,
            VatType = FortnoxIntegrationDefaults.VatTypeEuReversed
        });

        var draft = await services.GetRequiredService<FortnoxInvoiceBuilder>().BuildAsync(order, Settings(useOss: true), Shop);

        Assert.Equal(FortnoxIntegrationDefaults.VatTypeEuReversed, draft.VatType);
        Assert.Contains("VAT number", draft.Error);
        Assert.Equal(FortnoxLogType.Tax, draft.FailedStep);
        Assert.Null(draft.Invoice);
    }

    [Fact]
    public async Task Build_SnapsLineRatesToSwedishRates()
    {
        await using var shop = await ShopHost.StartAsync();
        var services = shop.Scope.ServiceProvider;
        // Each line maps to a Swedish rate: 99.99/79.99 is 25.0% and gives 25, 10/8.93 is about
        // 11.98% and gives 12, 10/9.43 is about 6.04% and gives 6, and 10/10 gives 0; a Swedish
        // buyer also gets SV as the language.
        var order = await SeedOrderAsync(services, "SE", null, new[] { (79.99m, 99.99m), (8.93m, 10.00m), (9.43m, 10.00m), (10.00m, 10.00m) });

        var draft = await services.GetRequiredService<FortnoxInvoiceBuilder>().BuildAsync(order, Settings(), Shop);

        Assert.Null(draft.Error);
        Assert.Equal(new int?[] { 25, 12, 6, 0 }, draft.Invoice.InvoiceRows.Select(row => row.VAT));
        Assert.Equal("SV", draft.Invoice.Language);
    }

    [Fact]
    public async Task Build_FailsOnARateSwedenDoesNotHave()
    {
        await using var shop = await ShopHost.StartAsync();
        var services = shop.Scope.ServiceProvider;
        // A 19% item (119 over 100) matches no Swedish rate, so the build fails at the Tax step
        // and names the rate.
        var order = await SeedOrderAsync(services, "SE", null, new[] { (100m, 119m) });

        var draft = await services.GetRequiredService<FortnoxInvoiceBuilder>().BuildAsync(order, Settings(), Shop);

        Assert.Contains("VAT rate 19", draft.Error);
        Assert.Equal(FortnoxLogType.Tax, draft.FailedStep);
    }

    [Fact]
    public async Task Build_AddsARoundingRowForASmallDifference()
    {
        await using var shop = await ShopHost.StartAsync();
        var services = shop.Scope.ServiceProvider;
        // The items make 100 gross but the order total is 100.30, and the builder covers the 0.30
        // difference with a 0% rounding row and one warning.
        var order = await SeedOrderAsync(services, "SE", null, new[] { (80m, 100m) }, totalAdjustment: 0.30m);

        var draft = await services.GetRequiredService<FortnoxInvoiceBuilder>().BuildAsync(order, Settings(), Shop);

        Assert.Null(draft.Error);
        var rounding = draft.Invoice.InvoiceRows.Last();
        Assert.Equal(0.30m, rounding.Price);
        Assert.Equal(0, rounding.VAT);
        // SimulateTotal over the rows, called with true, must reproduce the order total of 100.30.
        Assert.Equal(100.30m, FortnoxInvoiceBuilder.SimulateTotal(draft.Invoice.InvoiceRows, true));
        Assert.Single(draft.Warnings);
    }

    [Fact]
    public async Task Build_FailsWhenTheDifferenceIsOverTheRoundingLimit()
    {
        await using var shop = await ShopHost.StartAsync();
        var services = shop.Scope.ServiceProvider;
        // An adjustment of 1.50 is over the rounding limit, so the build fails instead of adding a
        // row.
        var order = await SeedOrderAsync(services, "SE", null, new[] { (80m, 100m) }, totalAdjustment: 1.50m);

        var draft = await services.GetRequiredService<FortnoxInvoiceBuilder>().BuildAsync(order, Settings(), Shop);

        Assert.Contains("differ by", draft.Error);
        Assert.Equal(FortnoxLogType.Tax, draft.FailedStep);
    }

    [Fact]
    public async Task Build_SplitsADiscountOverTheTwoRates()
    {
        await using var shop = await ShopHost.StartAsync();
        var services = shop.Scope.ServiceProvider;
        // Two items of 100 gross, at 25% and at 12%, with a 20 gross discount: the discount is
        // split into -10 at each rate, matching each rate's 100/200 share, which gives four rows
        // with the two items.
        var order = await SeedOrderAsync(services, "SE", null, new[] { (80m, 100m), (89.29m, 100m) }, discountExcl: 16.93m, discountIncl: 20m);

        var draft = await services.GetRequiredService<FortnoxInvoiceBuilder>().BuildAsync(order, Settings(), Shop);

        Assert.Null(draft.Error);
        var discounts = draft.Invoice.InvoiceRows.Where(row => row.Price < 0).OrderByDescending(row => row.VAT).ToList();
        Assert.Equal(new int?[] { 25, 12 }, discounts.Select(row => row.VAT));
        Assert.Equal(new decimal?[] { -10m, -10m }, discounts.Select(row => row.Price));
        Assert.Equal(4, draft.Invoice.InvoiceRows.Count);
    }

    [Fact]
    public async Task BuildCreditRows_SpreadsAPartialCreditOverTheInvoiceRates()
    {
        await using var shop = await ShopHost.StartAsync();
        var builder = shop.Get<FortnoxInvoiceBuilder>();
        var invoice = new FortnoxInvoice
        {
            Language = "SV",
            VATIncluded = true,
            InvoiceRows = new List<FortnoxInvoiceRow>
            {
                new() { Price = 100m, DeliveredQuantity = "1", VAT = 25, AccountNumber = 3001 },
                new() { Price = 50m, DeliveredQuantity = "1", VAT = 12, AccountNumber = 3002 }
            }
        };

        // A credit of 30 gross over rows of 100 and 50 is spread in proportion, 30 × 100/150 = 20
        // and 30 × 50/150 = 10, and each credit row keeps its row's VAT rate and account; st is
        // passed as the unit.
        var rows = builder.BuildCreditRows(invoice, 30m, "st");

        Assert.Equal(new decimal?[] { -20m, -10m }, rows.Select(row => row.Price));
        Assert.Equal(new int?[] { 25, 12 }, rows.Select(row => row.VAT));
        Assert.Equal(new int?[] { 3001, 3002 }, rows.Select(row => row.AccountNumber));
    }
}
