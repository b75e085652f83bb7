/*
 * Deletes an invoice inside one Store.Update call, so the lookups, the frozen check and both
 * removals all work on the same state.
 */
namespace RenvaLin;

public sealed class InvoiceDeletionService(Store store) : IInvoiceDeletionService
{
    public InvoiceDeletionResult Delete(string batchId, string invoiceNumber, CancellationToken ct)
        => store.Update(state =>
        {
            ct.ThrowIfCancellationRequested();
            var batch = state.Batches.FirstOrDefault(b => b.Id == batchId);
            if (batch is null)
            {
                return InvoiceDeletionResult.BatchNotFound;
            }

            var invoice = batch.Invoices.FirstOrDefault(i => i.Number == invoiceNumber);
            if (invoice is null)
            {
                return InvoiceDeletionResult.InvoiceNotFound;
            }

            // An invoice with a GL coding snapshot is left in place, and nothing else is removed.
            if (invoice.GlCodingSnapshot is not null)
            {
                return InvoiceDeletionResult.Frozen;
            }

            _ = batch.Invoices.Remove(invoice);
            // Every GL review matching both this batch id and this invoice number is removed.
            // Reviews for the same number in other batches stay.
            _ = state.GlReviews.RemoveAll(review =>
                review.BatchId == batchId && review.InvoiceNumber == invoiceNumber);
            return InvoiceDeletionResult.Deleted;
        });
}
