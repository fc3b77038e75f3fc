/*
 * Saves payment order records, looks one up by codTrans (the result may be null), and changes its
 * status; each call can be cancelled.
 */
using MelveFen.Models.Nexi;

namespace MelveFen.Services.Nexi
{
    public interface IPaymentOrderStore
    {
        Task SaveAsync(PaymentOrderRecord record, CancellationToken ct);
        Task<PaymentOrderRecord?> GetAsync(string codTrans, CancellationToken ct);
        Task UpdateStatusAsync(string codTrans, string newStatus, CancellationToken ct);
    }
}
