/*
 * Contract for per-order and per-refund sync records. Records are found by order id, by internal
 * id, or by document numbers within a given database number. Scheduled work pulls batches of
 * records that are due, passing the current UTC time and a batch size.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services
{
    public interface IFortnoxOrderSyncService
    {
        Task<FortnoxOrderSync> GetByOrderIdAsync(int orderId);

        Task<IList<FortnoxOrderSync>> GetByOrderIdsAsync(int[] orderIds);

        /// <summary>
        /// Document numbers are looked up together with a database number, so the same number under
        /// another database number does not match.
        /// </summary>
        Task<IList<FortnoxOrderSync>> GetByInvoiceNumbersAsync(int databaseNumber, string[] invoiceNumbers);

        Task<IList<FortnoxOrderSync>> GetByFortnoxOrderNumbersAsync(int databaseNumber, string[] orderNumbers);

        Task<FortnoxOrderSync> GetByIdAsync(int id);

        Task UpdateAsync(FortnoxOrderSync record);

        Task<IPagedList<FortnoxOrderSync>> SearchAsync(int? storeId = null, int? statusId = null, int? paymentStatusId = null, int? orderId = null, string invoiceText = null, int pageIndex = 0, int pageSize = int.MaxValue);

        /// <summary>
        /// The caller supplies utcNow, which controls which records count as due at that moment.
        /// </summary>
        Task<IList<FortnoxOrderSync>> GetDueAsync(int storeId, DateTime utcNow, int batchSize);

        /// <summary>
        /// Takes a maximum attempt count, which limits how many tries the selected records can have
        /// had.
        /// </summary>
        Task<IList<FortnoxOrderSync>> GetOrdersAwaitingInvoiceAsync(int storeId, DateTime utcNow, int maxAttempts, int batchSize);

        Task<IList<FortnoxOrderSync>> GetDueDocumentsAsync(int storeId, DateTime utcNow, int batchSize);

        Task<IList<FortnoxOrderSync>> GetDuePaymentsAsync(int storeId, DateTime utcNow, int batchSize);

        Task<IList<FortnoxOrderSync>> GetPaymentCandidatesAsync(int storeId, int batchSize);

        Task<IList<FortnoxOrderSync>> GetPaidNotMarkedAsync(int storeId, DateTime paidFromUtc, int batchSize);

        /// <summary>
        /// Returns the order's sync record, creating one with the given initial status and source
        /// when none exists.
        /// </summary>
        Task<FortnoxOrderSync> GetOrCreateAsync(Order order, FortnoxSyncStatus initialStatus, UploadSource source);

        Task<IList<FortnoxRefundSync>> GetRefundsByOrderIdAsync(int orderId);

        Task<IList<FortnoxRefundSync>> GetRefundsByOrderIdsAsync(int[] orderIds);

        Task<IList<FortnoxRefundSync>> GetRefundsByCreditInvoiceNumbersAsync(int databaseNumber, string[] creditInvoiceNumbers);

        Task<FortnoxRefundSync> GetRefundByIdAsync(int id);

        Task InsertRefundAsync(FortnoxRefundSync refund);

        Task UpdateRefundAsync(FortnoxRefundSync refund);

        /// <summary>
        /// Refund counterpart of GetDueAsync, with the same store, time and batch arguments.
        /// </summary>
        Task<IList<FortnoxRefundSync>> GetDueRefundsAsync(int storeId, DateTime utcNow, int batchSize);
    }
}
