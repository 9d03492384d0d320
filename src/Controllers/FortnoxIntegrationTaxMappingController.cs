/*
 * Admin CRUD pages for tax mapping rows, each pairing an optional store, country, customer type
 * and VAT type with a sales account, VAT code and note. GET actions build a model, fill its
 * drop-down lists through PrepareModelAsync and raise a licence warning if there is one. POST
 * actions check that the form is not empty, copy it into the entity through
 * PopulateEntityFromModel, which cleans each value, and then save. The grid loads pages through
 * the POST List action, and PrepareListModelAsync turns each row's IDs into display names.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using MelveVo.Plugin.Misc.FortnoxIntegration.Models;
using MelveVo.Plugin.Misc.FortnoxIntegration.Services;
using Nop.Core;
using Nop.Services.Messages;
using Nop.Services.Directory;
using Nop.Services;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Controllers
{
    public class FortnoxIntegrationTaxMappingController : BaseAdminController
    {
        #region Fields

        protected readonly ICountryService _countryService;
        protected readonly IFortnoxTaxMappingService _taxMappingService;
        protected readonly ILocalizationService _localizationService;
        protected readonly INotificationService _notificationService;
        protected readonly IStoreService _storeService;
        /// <summary>
        /// Used only by PrepareLicenceWarningAsync to get the licence message.
        /// </summary>
        protected readonly TestDataPlugin _testDataPlugin;

        #endregion

        #region Ctor

        public FortnoxIntegrationTaxMappingController(ICountryService countryService,
            IFortnoxTaxMappingService taxMappingService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IStoreService storeService,
            TestDataPlugin pluginSettings)
        {
            _countryService = countryService;
            _taxMappingService = taxMappingService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _storeService = storeService;
            _testDataPlugin = pluginSettings;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Shows the licence message as an error notification on the next rendered page. Nothing is
        /// shown when the message is null or empty.
        /// </summary>
        private async Task PrepareLicenceWarningAsync()
        {
            var warningMessage = await _testDataPlugin.GetMessageAboutLicenceAsync();

            if (!string.IsNullOrEmpty(warningMessage))
                _notificationService.ErrorNotification(warningMessage);
        }

        /// <summary>
        /// Joins the plugin's view folder, the view name and the file extension into the full view
        /// path that is passed to View().
        /// </summary>
        private static string GetViewPath(string viewName)
        {
            return FortnoxIntegrationDefaults.ViewsPath + viewName + FortnoxIntegrationDefaults.ViewFileExtension;
        }

        /// <summary>
        /// A blank VAT type means "any", so it gets the shared "Any" text. Any other value is
        /// looked up under the VAT type resource prefix plus the value itself.
        /// </summary>
        private async Task<string> GetVatTypeNameAsync(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? await _localizationService.GetResourceAsync("Nop.Admin.Catalog.Attributes.SpecificationAttributes.Options.Fields.Name.Any")
                : await _localizationService.GetResourceAsync(FortnoxIntegrationDefaults.VatTypeResourcePrefix + value);
        }

        /// <summary>
        /// Appends items to the model's select lists without clearing them first, so call it once
        /// per model instance. The "any" entry for stores and countries uses DefaultItemValue. The
        /// "any" entry for VAT types uses an empty string, which matches how
        /// PopulateEntityFromModel stores an unknown VAT type.
        /// </summary>
        private async Task PrepareModelAsync(FortnoxTaxMappingModel model)
        {
            var anyText = await _localizationService.GetResourceAsync("Nop.Admin.Catalog.Attributes.SpecificationAttributes.Options.Fields.Name.Any");

            model.AvailableStores.Add(new SelectListItem(anyText, FortnoxIntegrationDefaults.DefaultItemValue));
            foreach (var store in await _storeService.GetAllStoresAsync())
                model.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));

            model.AvailableCountries.Add(new SelectListItem(anyText, FortnoxIntegrationDefaults.DefaultItemValue));
            // showHidden: true lists hidden countries too, so a mapping can target any country.
            foreach (var country in await _countryService.GetAllCountriesAsync(showHidden: true))
                model.AvailableCountries.Add(new SelectListItem(country.Name, country.Id.ToString()));

            // The select list is built from CustomerType and then copied into new SelectListItem
            // objects that keep only Text and Value.
            model.AvailableCustomerTypes = (await CustomerType.Any.ToSelectListAsync(false, null, true)).Select(item => new SelectListItem(item.Text, item.Value)).ToList();

            model.AvailableVatTypes.Add(new SelectListItem(anyText, string.Empty));
            foreach (var vatType in FortnoxIntegrationDefaults.VatTypes)
                model.AvailableVatTypes.Add(new SelectListItem(await GetVatTypeNameAsync(vatType), vatType));
        }

        /// <summary>
        /// A store or country ID of 0 shows the "any" text. An ID whose record can't be found falls
        /// back to the same text instead of a blank cell. anyText is passed in so a whole grid page
        /// fetches the resource only once.
        /// </summary>
        private async Task<FortnoxTaxMappingModel> PrepareListModelAsync(FortnoxTaxMapping entity, string anyText)
        {
            return new FortnoxTaxMappingModel
            {
                Id = entity.Id,
                StoreId = entity.StoreId,
                StoreName = entity.StoreId == 0
                    ? anyText
                    : (await _storeService.GetStoreByIdAsync(entity.StoreId))?.Name ?? anyText,
                CountryId = entity.CountryId,
                CountryName = entity.CountryId == 0
                    ? anyText
                    : (await _countryService.GetCountryByIdAsync(entity.CountryId))?.Name ?? anyText,
                CustomerTypeId = entity.CustomerTypeId,
                CustomerTypeName = await _localizationService.GetLocalizedEnumAsync(entity.CustomerType),
                VatType = entity.VatType,
                VatTypeName = await GetVatTypeNameAsync(entity.VatType),
                SalesAccount = entity.SalesAccount,
                VatCode = entity.VatCode,
                Note = entity.Note,
                DisplayOrder = entity.DisplayOrder
            };
        }

        /// <summary>
        /// Cleans each form value before it reaches the entity. StoreId, CountryId and DisplayOrder
        /// are copied as given.
        /// </summary>
        private static void PopulateEntityFromModel(FortnoxTaxMapping entity, FortnoxTaxMappingModel model)
        {
            entity.StoreId = model.StoreId;
            entity.CountryId = model.CountryId;
            // A customer type ID outside the CustomerType enum becomes Any.
            entity.CustomerTypeId = Enum.IsDefined(typeof(CustomerType), model.CustomerTypeId)
                ? model.CustomerTypeId
                : (int)CustomerType.Any;
            // The VAT type is trimmed and upper-cased, then kept only if VatTypes contains the
            // result. For example, " x " becomes "X" and is kept only when "X" is listed. Anything
            // else is stored as an empty string, meaning "any".
            entity.VatType = FortnoxIntegrationDefaults.VatTypes.Contains(model.VatType?.Trim().ToUpperInvariant())
                ? model.VatType.Trim().ToUpperInvariant()
                : string.Empty;
            // A negative sales account is clamped to 0. For example, -5 becomes 0.
            entity.SalesAccount = Math.Max(0, model.SalesAccount);
            // The VAT code is trimmed and upper-cased, null becomes an empty string, and the
            // result is cut to at most 10 characters.
            entity.VatCode = CommonHelper.EnsureMaximumLength(model.VatCode?.Trim().ToUpperInvariant() ?? string.Empty, 10);
            // The note is trimmed, null becomes an empty string, and the result is cut to at most
            // 1000 characters.
            entity.Note = CommonHelper.EnsureMaximumLength(model.Note?.Trim() ?? string.Empty, 1000);
            entity.DisplayOrder = model.DisplayOrder;
        }

        /// <summary>
        /// True when the form sets none of VAT type, a positive sales account, VAT code or note.
        /// Store, country, customer type and display order are ignored here, so a row that sets
        /// only those is treated as empty.
        /// </summary>
        private static bool IsEmpty(FortnoxTaxMappingModel model)
        {
            return string.IsNullOrWhiteSpace(model.VatType)
                && model.SalesAccount <= 0
                && string.IsNullOrWhiteSpace(model.VatCode)
                && string.IsNullOrWhiteSpace(model.Note);
        }

        #endregion

        #region Methods

        #region List

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> List()
        {
            var searchModel = new FortnoxTaxMappingSearchModel();
            // Applies the admin's default grid page size to the search model before the view
            // renders the grid.
            searchModel.SetGridPageSize();

            await PrepareLicenceWarningAsync();

            return View(GetViewPath("ConfigureTaxMappings"), searchModel);
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> List(FortnoxTaxMappingSearchModel searchModel)
        {
            var anyText = await _localizationService.GetResourceAsync("Nop.Admin.Catalog.Attributes.SpecificationAttributes.Options.Fields.Name.Any");
            // The grid's Page is 1-based but the service takes a 0-based page index. For example,
            // Page 1 with PageSize 15 requests index 0.
            var mappings = await _taxMappingService.GetAllAsync(searchModel.Page - 1, searchModel.PageSize);
            // The lambda is given to PrepareToGridAsync, which uses it to turn each loaded mapping
            // into a row model with display names.
            var model = await new FortnoxTaxMappingListModel().PrepareToGridAsync(searchModel, mappings, () => mappings.SelectAwait(async (mapping) =>
            {
                return await PrepareListModelAsync(mapping, anyText);
            }));

            return Json(model);
        }

        #endregion

        #region Create

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Create()
        {
            var model = new FortnoxTaxMappingModel();
            await PrepareModelAsync(model);

            await PrepareLicenceWarningAsync();

            return View(GetViewPath("CreateTaxMapping"), model);
        }

        [HttpPost, ParameterBasedOnFormName("save-continue", "continueEditing")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Create(FortnoxTaxMappingModel model, bool continueEditing)
        {
            // Adds a form-level error, keyed by an empty string, so that ModelState.IsValid fails
            // and the view is shown again with the message.
            if (IsEmpty(model))
                ModelState.AddModelError(string.Empty, await _localizationService.GetResourceAsync("Admin.DormeFen.Plugins.FortnoxIntegration.Common.AtLeastOneFieldRequired"));

            if (ModelState.IsValid)
            {
                var entity = new FortnoxTaxMapping();
                PopulateEntityFromModel(entity, model);
                await _taxMappingService.InsertAsync(entity);
                _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.DormeFen.Plugins.FortnoxIntegration.TaxMappings.Created"));

                // continueEditing is true when the form was submitted with the "save-continue"
                // button. In that case the user goes to the Edit page, using the entity's Id as it
                // stands after InsertAsync.
                return continueEditing
                    ? RedirectToAction(nameof(Edit), new { id = entity.Id })
                    : RedirectToAction(nameof(List));
            }

            // Reached only when validation failed. The select lists are filled again so the form
            // can redisplay what the user entered.
            await PrepareModelAsync(model);
            return View(GetViewPath("CreateTaxMapping"), model);
        }

        #endregion

        #region Edit

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Edit(int id)
        {
            // An unknown ID sends the user back to the list instead of showing an error page.
            var entity = await _taxMappingService.GetByIdAsync(id);
            if (entity is null)
                return RedirectToAction(nameof(List));

            // The model is filled from the stored entity as saved. PrepareModelAsync then adds the
            // select lists.
            var model = new FortnoxTaxMappingModel
            {
                Id = entity.Id,
                StoreId = entity.StoreId,
                CountryId = entity.CountryId,
                CustomerTypeId = entity.CustomerTypeId,
                VatType = entity.VatType,
                SalesAccount = entity.SalesAccount,
                VatCode = entity.VatCode,
                Note = entity.Note,
                DisplayOrder = entity.DisplayOrder
            };
            await PrepareModelAsync(model);

            await PrepareLicenceWarningAsync();

            return View(GetViewPath("EditTaxMapping"), model);
        }

        [HttpPost, ParameterBasedOnFormName("save-continue", "continueEditing")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Edit(FortnoxTaxMappingModel model, bool continueEditing)
        {
            // The entity is loaded before validation, so a post for a row that no longer exists
            // goes back to the list without any check or save.
            var entity = await _taxMappingService.GetByIdAsync(model.Id);
            if (entity is null)
                return RedirectToAction(nameof(List));

            if (IsEmpty(model))
                ModelState.AddModelError(string.Empty, await _localizationService.GetResourceAsync("Admin.DormeFen.Plugins.FortnoxIntegration.Common.AtLeastOneFieldRequired"));

            if (ModelState.IsValid)
            {
                // The existing entity is overwritten field by field, so its Id stays the same and
                // UpdateAsync changes that same row.
                PopulateEntityFromModel(entity, model);
                await _taxMappingService.UpdateAsync(entity);
                _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.DormeFen.Plugins.FortnoxIntegration.TaxMappings.Updated"));

                return continueEditing
                    ? RedirectToAction(nameof(Edit), new { id = entity.Id })
                    : RedirectToAction(nameof(List));
            }

            await PrepareModelAsync(model);
            return View(GetViewPath("EditTaxMapping"), model);
        }

        #endregion

        #region Delete

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Delete(int id)
        {
            // A missing row redirects to the list without a notification. Only a real deletion
            // shows the success message.
            var entity = await _taxMappingService.GetByIdAsync(id);
            if (entity is null)
                return RedirectToAction(nameof(List));

            await _taxMappingService.DeleteAsync(entity);
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.DormeFen.Plugins.FortnoxIntegration.TaxMappings.Deleted"));

            return RedirectToAction(nameof(List));
        }

        #endregion

        #endregion
    }
}
