using System.Collections.Concurrent;
using MelveFen.Models.Nexi;

namespace MelveFen.Services.Nexi
{
    /// <summary>
    /// Keeps the payment orders in memory by CodTrans, for as long as the service runs.
    /// </summary>
    public sealed class InMemoryPaymentOrderStore : IPaymentOrderStore
    {
        private readonly ConcurrentDictionary<string, PaymentOrderRecord> _orders = new();

        public Task SaveAsync(PaymentOrderRecord record, CancellationToken ct)
        {
            _orders[record.CodTrans] = record;
            return Task.CompletedTask;
        }

        public Task<PaymentOrderRecord?> GetAsync(string codTrans, CancellationToken ct)
        {
            return Task.FromResult(_orders.TryGetValue(codTrans, out var record) ? record : null);
        }

        public Task UpdateStatusAsync(string codTrans, string newStatus, CancellationToken ct)
        {
            if (_orders.TryGetValue(codTrans, out var record))
            {
                _orders[codTrans] = record with { Status = newStatus };
            }
            return Task.CompletedTask;
        }
    }
}
