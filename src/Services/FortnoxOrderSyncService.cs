/*
 * Reads and writes the per-order and per-refund sync records and builds the batches that scheduled
 * jobs work through. Most batch queries filter by store, status and a due time compared with the
 * utcNow the caller passes, then order by due time and Id and take at most batchSize rows.
 * Invoice-stage queries start from GetUploadedInvoices. Those that need a paid store order narrow
 * further through WherePaidOrder, which joins the store's order table. Inserts and updates pass
 * false to the repository, so no entity events are published.
 */
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

/// <summary>
/// Sync records of orders and refunds, and the batches of them that scheduled work picks up
/// </summary>
public class FortnoxOrderSyncService : IFortnoxOrderSyncService
{
    #region Fields

    private readonly IRepository<FortnoxOrderSync> _orderSyncRepository;
    private readonly IRepository<FortnoxRefundSync> _refundSyncRepository;
    /// <summary>
    /// _orderRepository is read only in the paid-order join.
    /// </summary>
    private readonly IRepository<Order> _orderRepository;

    #endregion

    #region Ctor

    public FortnoxOrderSyncService(IRepository<FortnoxOrderSync> orderSyncRepository,
        IRepository<FortnoxRefundSync> refundSyncRepository,
        IRepository<Order> orderRepository)
    {
        _orderSyncRepository = orderSyncRepository;
        _refundSyncRepository = refundSyncRepository;
        _orderRepository = orderRepository;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Records of orders that are paid in the store (the payment-status ids FortnoxInvoiceBuilder.IsPaid accepts)
    /// </summary>
    protected virtual IQueryable<FortnoxOrderSync> WherePaidOrder(IQueryable<FortnoxOrderSync> query)
    {
        // This is an inner join, so a record drops out if its store order no longer exists or is
        // marked deleted. Only Paid and PartiallyRefunded count as paid.
        return from record in query
               join order in _orderRepository.Table on record.OrderId equals order.Id
               where !order.Deleted &&
                     (order.PaymentStatusId == (int)PaymentStatus.Paid || order.PaymentStatusId == (int)PaymentStatus.PartiallyRefunded)
               select record;
    }

    /// <summary>
    /// The store's uploaded records that have a Fortnox invoice
    /// </summary>
    protected virtual IQueryable<FortnoxOrderSync> GetUploadedInvoices(int storeId)
    {
        // Both null and empty invoice numbers are excluded, so a record uploaded as a Fortnox
        // order but not yet invoiced is not returned.
        return _orderSyncRepository.Table
            .Where(record => record.StoreId == storeId &&
                             record.StatusId == (int)FortnoxSyncStatus.Uploaded &&
                             record.InvoiceNumber != null && record.InvoiceNumber != string.Empty);
    }

    #endregion

    #region Methods

    #region Orders

    public virtual async Task<FortnoxOrderSync> GetByOrderIdAsync(int orderId)
    {
        // Returns the first record for the order, or null when there is none. GetOrCreateAsync
        // uses this to reuse an existing record.
        return await _orderSyncRepository.Table.FirstOrDefaultAsync(record => record.OrderId == orderId);
    }

    public virtual async Task<IList<FortnoxOrderSync>> GetByOrderIdsAsync(int[] orderIds)
    {
        return await _orderSyncRepository.Table.Where(record => orderIds.Contains(record.OrderId)).ToListAsync();
    }

    public virtual async Task<IList<FortnoxOrderSync>> GetByInvoiceNumbersAsync(int databaseNumber, string[] invoiceNumbers)
    {
        // Invoice numbers match only within the given Fortnox database number, so the same number
        // from another database is not picked up.
        return await _orderSyncRepository.Table
            .Where(record => record.DatabaseNumber == databaseNumber && invoiceNumbers.Contains(record.InvoiceNumber))
            .ToListAsync();
    }

    public virtual async Task<IList<FortnoxOrderSync>> GetByFortnoxOrderNumbersAsync(int databaseNumber, string[] orderNumbers)
    {
        // Scoped by database number in the same way, on the Fortnox order number.
        return await _orderSyncRepository.Table
            .Where(record => record.DatabaseNumber == databaseNumber && orderNumbers.Contains(record.FortnoxOrderNumber))
            .ToListAsync();
    }

    public virtual async Task<FortnoxOrderSync> GetByIdAsync(int id)
    {
        return await _orderSyncRepository.GetByIdAsync(id);
    }

    public virtual async Task UpdateAsync(FortnoxOrderSync record)
    {
        await _orderSyncRepository.UpdateAsync(record, false);
    }

    public virtual async Task<IPagedList<FortnoxOrderSync>> SearchAsync(int? storeId = null, int? statusId = null, int? paymentStatusId = null,
        int? orderId = null, string invoiceText = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _orderSyncRepository.Table;

        // A null or non-positive filter value leaves that filter out.
        if (storeId > 0)
            query = query.Where(record => record.StoreId == storeId.Value);

        if (statusId > 0)
            query = query.Where(record => record.StatusId == statusId.Value);

        // The id is cast to FortnoxPaymentStatus and compared with the record's Fortnox payment
        // status, not the store order's payment status.
        if (paymentStatusId > 0)
            query = query.Where(record => record.PaymentStatus == (FortnoxPaymentStatus)paymentStatusId.Value);

        if (orderId > 0)
            query = query.Where(record => record.OrderId == orderId.Value);

        if (!string.IsNullOrWhiteSpace(invoiceText))
        {
            var text = invoiceText.Trim();
            // The trimmed text matches part of either the invoice number or the Fortnox order
            // number.
            query = query.Where(record => record.InvoiceNumber.Contains(text) || record.FortnoxOrderNumber.Contains(text));
        }

        // Newest records first, by Id.
        return await query.OrderByDescending(record => record.Id).ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Records waiting for their upload: pending or failed (not abandoned), with no retry time or one that has come
    /// </summary>
    public virtual async Task<IList<FortnoxOrderSync>> GetDueAsync(int storeId, DateTime utcNow, int batchSize)
    {
        // No attempt count is checked here, unlike GetOrdersAwaitingInvoiceAsync. Retries are held
        // back only by status and NextAttemptOnUtc. Where records with no retry time sort among
        // those with one depends on the database's null ordering.
        return await _orderSyncRepository.Table
            .Where(record => record.StoreId == storeId &&
                             (record.StatusId == (int)FortnoxSyncStatus.Pending || record.StatusId == (int)FortnoxSyncStatus.Failed) &&
                             (record.NextAttemptOnUtc == null || record.NextAttemptOnUtc <= utcNow))
            .OrderBy(record => record.NextAttemptOnUtc)
            .ThenBy(record => record.Id)
            .Take(batchSize)
            .ToListAsync();
    }

    /// <summary>
    /// Orders uploaded as a Fortnox order and not invoiced yet, whose store order is paid, with attempts left and due
    /// </summary>
    public virtual async Task<IList<FortnoxOrderSync>> GetOrdersAwaitingInvoiceAsync(int storeId, DateTime utcNow, int maxAttempts, int batchSize)
    {
        // A record marked Uploaded that has a Fortnox order number but a null or empty invoice
        // number is an order still waiting to become an invoice. With maxAttempts 3, records with
        // 0, 1 or 2 attempts qualify and one with 3 is left out.
        var query = _orderSyncRepository.Table
            .Where(record => record.StoreId == storeId &&
                             record.StatusId == (int)FortnoxSyncStatus.Uploaded &&
                             record.FortnoxOrderNumber != null && record.FortnoxOrderNumber != string.Empty &&
                             (record.InvoiceNumber == null || record.InvoiceNumber == string.Empty) &&
                             record.Attempts < maxAttempts &&
                             (record.NextAttemptOnUtc == null || record.NextAttemptOnUtc <= utcNow));

        // The paid-order join is applied before sorting and taking, so batchSize counts only
        // records whose store order is paid.
        return await WherePaidOrder(query)
            .OrderBy(record => record.NextAttemptOnUtc)
            .ThenBy(record => record.Id)
            .Take(batchSize)
            .ToListAsync();
    }

    /// <summary>
    /// Uploaded invoices whose document is pending or failed (not abandoned), due
    /// </summary>
    public virtual async Task<IList<FortnoxOrderSync>> GetDueDocumentsAsync(int storeId, DateTime utcNow, int batchSize)
    {
        // Document retries share NextAttemptOnUtc with upload retries. GetDueAsync does not pick
        // these records up again because their status is already Uploaded.
        return await GetUploadedInvoices(storeId)
            .Where(record => (record.DocumentStatusId == (int)FortnoxDocumentStatus.Pending || record.DocumentStatusId == (int)FortnoxDocumentStatus.Failed) &&
                             (record.NextAttemptOnUtc == null || record.NextAttemptOnUtc <= utcNow))
            .OrderBy(record => record.NextAttemptOnUtc)
            .ThenBy(record => record.Id)
            .Take(batchSize)
            .ToListAsync();
    }

    /// <summary>
    /// Uploaded invoices whose payment registration is pending or failed (not abandoned), due by the payment retry time
    /// </summary>
    public virtual async Task<IList<FortnoxOrderSync>> GetDuePaymentsAsync(int storeId, DateTime utcNow, int batchSize)
    {
        // Payments keep their own retry time, PaymentNextAttemptOnUtc, so a payment retry does not
        // wait on a document retry or the reverse.
        return await GetUploadedInvoices(storeId)
            .Where(record => (record.PaymentSyncStatusId == (int)FortnoxPaymentSyncStatus.Pending || record.PaymentSyncStatusId == (int)FortnoxPaymentSyncStatus.Failed) &&
                             (record.PaymentNextAttemptOnUtc == null || record.PaymentNextAttemptOnUtc <= utcNow))
            .OrderBy(record => record.PaymentNextAttemptOnUtc)
            .ThenBy(record => record.Id)
            .Take(batchSize)
            .ToListAsync();
    }

    /// <summary>
    /// Uploaded invoices with no payment registration yet whose store order is paid (the rule of QueuePaymentOnEventAsync)
    /// </summary>
    public virtual async Task<IList<FortnoxOrderSync>> GetPaymentCandidatesAsync(int storeId, int batchSize)
    {
        // No due time is checked. A status of None means the registration was never queued, so
        // these records are taken in Id order for as long as their status stays None.
        var query = GetUploadedInvoices(storeId)
            .Where(record => record.PaymentSyncStatusId == (int)FortnoxPaymentSyncStatus.None);

        return await WherePaidOrder(query)
            .OrderBy(record => record.Id)
            .Take(batchSize)
            .ToListAsync();
    }

    /// <summary>
    /// Invoices paid in Fortnox since the given time whose store order has not been marked paid yet
    /// </summary>
    public virtual async Task<IList<FortnoxOrderSync>> GetPaidNotMarkedAsync(int storeId, DateTime paidFromUtc, int batchSize)
    {
        // A null PaidOnUtc fails the comparison, so only records with a payment date on or after
        // paidFromUtc are returned, oldest payment first.
        return await _orderSyncRepository.Table
            .Where(record => record.StoreId == storeId &&
                             record.PaymentStatus == FortnoxPaymentStatus.Paid &&
                             record.MarkedPaidOnUtc == null &&
                             record.InvoiceNumber != null && record.InvoiceNumber != string.Empty &&
                             record.PaidOnUtc >= paidFromUtc)
            .OrderBy(record => record.PaidOnUtc)
            .ThenBy(record => record.Id)
            .Take(batchSize)
            .ToListAsync();
    }

    public virtual async Task<FortnoxOrderSync> GetOrCreateAsync(Order order, FortnoxSyncStatus initialStatus, UploadSource source)
    {
        // An existing record is returned unchanged, so initialStatus and source apply only to a
        // newly created record.
        var record = await GetByOrderIdAsync(order.Id);
        if (record is not null)
            return record;

        record = new FortnoxOrderSync
        {
            OrderId = order.Id,
            StoreId = order.StoreId,
            Status = initialStatus,
            LastSource = source
        };
        // The new record is inserted before it is returned, so a later GetByOrderIdAsync finds it.
        await _orderSyncRepository.InsertAsync(record, false);

        return record;
    }

    #endregion

    #region Refunds

    public virtual async Task<IList<FortnoxRefundSync>> GetRefundsByOrderIdAsync(int orderId)
    {
        // The order's refunds, in ascending Id order.
        return await _refundSyncRepository.Table
            .Where(refund => refund.OrderId == orderId)
            .OrderBy(refund => refund.Id)
            .ToListAsync();
    }

    public virtual async Task<IList<FortnoxRefundSync>> GetRefundsByOrderIdsAsync(int[] orderIds)
    {
        return await _refundSyncRepository.Table
            .Where(refund => orderIds.Contains(refund.OrderId))
            .OrderBy(refund => refund.Id)
            .ToListAsync();
    }

    public virtual async Task<IList<FortnoxRefundSync>> GetRefundsByCreditInvoiceNumbersAsync(int databaseNumber, string[] creditInvoiceNumbers)
    {
        // Credit invoice numbers, like invoice numbers, match only within the given database
        // number.
        return await _refundSyncRepository.Table
            .Where(refund => refund.DatabaseNumber == databaseNumber && creditInvoiceNumbers.Contains(refund.CreditInvoiceNumber))
            .ToListAsync();
    }

    public virtual async Task<FortnoxRefundSync> GetRefundByIdAsync(int id)
    {
        return await _refundSyncRepository.GetByIdAsync(id);
    }

    public virtual async Task InsertRefundAsync(FortnoxRefundSync refund)
    {
        await _refundSyncRepository.InsertAsync(refund, false);
    }

    public virtual async Task UpdateRefundAsync(FortnoxRefundSync refund)
    {
        await _refundSyncRepository.UpdateAsync(refund, false);
    }

    /// <summary>
    /// Refunds pending or failed (not abandoned), due
    /// </summary>
    public virtual async Task<IList<FortnoxRefundSync>> GetDueRefundsAsync(int storeId, DateTime utcNow, int batchSize)
    {
        // Uses the same selection shape as GetDueAsync for orders, again with no attempt limit,
        // and caps the batch at batchSize.
        return await _refundSyncRepository.Table
            .Where(refund => refund.StoreId == storeId &&
                             (refund.StatusId == (int)FortnoxRefundStatus.Pending || refund.StatusId == (int)FortnoxRefundStatus.Failed) &&
                             (refund.NextAttemptOnUtc == null || refund.NextAttemptOnUtc <= utcNow))
            .OrderBy(refund => refund.NextAttemptOnUtc)
            .ThenBy(refund => refund.Id)
            .Take(batchSize)
            .ToListAsync();
    }

    #endregion

    #endregion
}
