// Stand-in for nopCommerce's installation data: a plain shop for the plugin to work on.
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace NopHost;

/// <summary>
/// Seeds the shop once: stores, currencies, languages, countries, VAT rates, products, customers and an e-mail account
/// </summary>
public static class ShopSeeder
{
    public const int StandardVat = 1, FoodVat = 2, BookVat = 3;

    public static async Task SeedAsync(IServiceProvider services, string storeUrl = "http://127.0.0.1:5080/", string secondStoreUrl = "http://127.0.0.1:5083/")
    {
        if (await services.GetRequiredService<IRepository<Store>>().Table.AnyAsync())
            return;

        async Task<T> InsertAsync<T>(T entity) where T : BaseEntity
        {
            await services.GetRequiredService<IRepository<T>>().InsertAsync(entity, false);
            return entity;
        }

        // the administrator comes first: the stand-in's current customer
        await InsertAsync(new Customer { Email = "admin@example.com", FirstName = "Shop", LastName = "Admin" });
        await InsertAsync(new Store { Name = "Demo store", Url = storeUrl, DisplayOrder = 1 });
        await InsertAsync(new Store { Name = "Second store", Url = secondStoreUrl, DisplayOrder = 2 });

        var sek = await InsertAsync(new Currency { Name = "Swedish krona", CurrencyCode = "SEK" });
        await InsertAsync(new Currency { Name = "Euro", CurrencyCode = "EUR" });
        await InsertAsync(new Language { Name = "English", LanguageCulture = "en-US", Published = true, DisplayOrder = 1 });
        await InsertAsync(new Language { Name = "Svenska", LanguageCulture = "sv-SE", Published = true, DisplayOrder = 2 });

        var sweden = await InsertAsync(new Country { Name = "Sweden", TwoLetterIsoCode = "SE", Published = true, DisplayOrder = 1 });
        var germany = await InsertAsync(new Country { Name = "Germany", TwoLetterIsoCode = "DE", Published = true, DisplayOrder = 2 });
        var usa = await InsertAsync(new Country { Name = "United States", TwoLetterIsoCode = "US", Published = true, DisplayOrder = 3 });

        foreach (var (category, rate) in new[] { (StandardVat, 25m), (FoodVat, 12m), (BookVat, 6m) })
        {
            await InsertAsync(new TaxRate { TaxCategoryId = category, CountryId = 0, Percentage = rate });
            await InsertAsync(new TaxRate { TaxCategoryId = category, CountryId = usa.Id, Percentage = 0 });
        }

        await InsertAsync(new Product { Name = "Coffee mug", Sku = "MUG-01", Gtin = "7350000000017", Price = 160m, TaxCategoryId = StandardVat, IsShipEnabled = true });
        await InsertAsync(new Product { Name = "Coffee beans 500 g", Sku = "BEANS-01", Gtin = "7350000000024", Price = 100m, TaxCategoryId = FoodVat, IsShipEnabled = true });
        await InsertAsync(new Product { Name = "Coffee book", Sku = "BOOK-01", Gtin = "7350000000031", Price = 200m, TaxCategoryId = BookVat, IsShipEnabled = true });

        async Task CustomerAsync(string email, string firstName, string lastName, Country country, string company = null, string vatNumber = null)
        {
            var address = await InsertAsync(new Address
            {
                FirstName = firstName, LastName = lastName, Email = email, Company = company, CountryId = country.Id,
                City = "Stockholm", Address1 = "Storgatan 1", ZipPostalCode = "111 22", PhoneNumber = "+46 8 123 456"
            });
            await InsertAsync(new Customer { Email = email, FirstName = firstName, LastName = lastName, Company = company, VatNumber = vatNumber, BillingAddressId = address.Id, ShippingAddressId = address.Id });
        }

        await CustomerAsync("anna@example.com", "Anna", "Andersson", sweden);
        await CustomerAsync("buyer@beta.example", "Berta", "Becker", germany, "Beta GmbH", "DE123456789");
        await CustomerAsync("john@example.com", "John", "Smith", usa);

        var account = await InsertAsync(new EmailAccount { Email = "shop@example.com", DisplayName = "Demo store", Host = "localhost", Port = 25 });

        var settingService = services.GetRequiredService<ISettingService>();
        await settingService.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = sek.Id });
        await settingService.SaveSettingAsync(new EmailAccountSettings { DefaultEmailAccountId = account.Id });

        // the admin's common texts that nopCommerce ships and the plugin's pages use
        await services.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
        {
            ["Admin.Common.AddNew"] = "Add new", ["Admin.Common.All"] = "All", ["Admin.Common.BackToList"] = "back to list",
            ["Admin.Common.DataSaved"] = "The data has been saved.", ["Admin.Common.Delete"] = "Delete", ["Admin.Common.Edit"] = "Edit",
            ["Admin.Common.Save"] = "Save", ["Admin.Common.SaveContinue"] = "Save and continue edit", ["Admin.Common.Search"] = "Search",
            ["Admin.Common.StoresAll"] = "All stores", ["Admin.Common.View"] = "View"
        });
    }
}
