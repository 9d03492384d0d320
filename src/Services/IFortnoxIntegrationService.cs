/*
 * Contract for the integration's top-level operations. Connection setup, test and teardown run per
 * store scope; lookups fetch reference lists from the service; export, queueing and status refresh
 * move orders; the Handle methods react to order life-cycle events; and the PDF methods fetch
 * documents. Many methods return unnamed tuples, so callers rely on element position, and those
 * ending in a string usually pair a result with a message.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services
{
    public interface IFortnoxIntegrationService
    {
        bool IsEnabledAndConfigured(FortnoxIntegrationSettings settings);

        bool IsConnected(FortnoxIntegrationSettings settings);

        bool HasCredentials(FortnoxIntegrationSettings settings);

        /// <summary>
        /// Builds a connection object from the given settings for one store id.
        /// </summary>
        Task<FortnoxConnection> CreateConnectionAsync(FortnoxIntegrationSettings settings, int storeId);

        string EncryptSecret(string value);

        string DecryptSecret(string value);

        string GetRedirectUri(Store store);

        /// <summary>
        /// Completes an authorization-code sign-in using the code returned by the redirect and the
        /// code verifier kept from the request that started it, so GetRedirectUri and this call
        /// must use matching values.
        /// </summary>
        Task<(bool, string, string, string, IList<string>)> CompleteAuthorizationAsync(int storeScope, Store store, string code, string codeVerifier);

        Task<(FortnoxCompanyInformation, string, string)> TestConnectionAsync(int storeScope);

        Task<(bool, string)> DisconnectAsync(int storeScope);

        Task ResetConnectionAsync(int storeScope);

        Task<(IList<FortnoxTermsOfPayment>, string)> GetTermsOfPaymentsAsync(FortnoxIntegrationSettings settings, int storeId);

        Task<(IList<FortnoxModeOfPayment>, string)> GetModesOfPaymentsAsync(FortnoxIntegrationSettings settings, int storeId);

        Task<(IList<FortnoxCurrency>, string)> GetCurrenciesAsync(FortnoxIntegrationSettings settings, int storeId);

        Task<(IList<FortnoxUnit>, string)> GetUnitsAsync(FortnoxIntegrationSettings settings, int storeId);

        Task<(IList<FortnoxPrintTemplate>, string)> GetPrintTemplatesAsync(FortnoxIntegrationSettings settings, int storeId);

        Task ClearCacheAsync();

        /// <summary>
        /// Optional store id and a flag for whether the caller waits for the run to finish.
        /// </summary>
        Task<FortnoxRunResult> ExportOrdersAsync(int? storeId = null, bool waitForRun = false);

        Task<(FortnoxOrderSync, FortnoxUploadResult)> ExportOrderManuallyAsync(int orderId);

        /// <summary>
        /// Queues the given order ids under one upload source and returns two counts as a tuple.
        /// </summary>
        Task<(int, int)> QueueOrdersAsync(IList<int> orderIds, UploadSource source);

        /// <summary>
        /// Queues orders created within the UTC range, for one store or for all stores when storeId
        /// is null.
        /// </summary>
        Task<(int, int)> QueueMissingOrdersAsync(int? storeId, DateTime createdFromUtc, DateTime createdToUtc);

        Task<(FortnoxOrderSync, string)> RefreshStatusManuallyAsync(int orderId);

        Task HandleOrderPlacedAsync(Order order);

        Task HandleOrderPaidAsync(Order order);

        Task HandleOrderShippedAsync(Order order);

        Task HandleOrderCompletedAsync(Order order);

        Task<(FortnoxOrderSync, string)> RegisterPaymentManuallyAsync(int orderId);

        Task<(FortnoxRefundSync, string)> SendRefundManuallyAsync(int refundId);

        /// <summary>
        /// Receives the refunded amount as a decimal alongside the order.
        /// </summary>
        Task HandleOrderRefundedAsync(Order order, decimal amount);

        Task HandleOrderCancelledAsync(Order order);

        /// <summary>
        /// Returns the PDF as bytes plus two strings in a tuple.
        /// </summary>
        Task<(byte[], string, string)> GetInvoicePdfAsync(int orderId);

        Task<(byte[], string, string)> GetCreditInvoicePdfAsync(int refundId);

        Task<(FortnoxOrderSync, string)> SendDocumentManuallyAsync(int orderId);
    }
}
