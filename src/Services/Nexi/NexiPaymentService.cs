using MelveFen.Models.Nexi;
using Microsoft.Extensions.Options;

namespace MelveFen.Services.Nexi
{
    /// <summary>
    /// Starts a Nexi "codice base" payment: saves a pending order and points the app at the page
    /// that posts it to Nexi.
    /// </summary>
    public sealed class NexiPaymentService : IPaymentService
    {
        private readonly IPaymentOrderStore _store;
        private readonly Configuration _conf;

        public NexiPaymentService(IPaymentOrderStore store, IOptions<Configuration> conf)
        {
            _store = store;
            _conf = conf.Value;
        }

        public async Task<CreateCodiceBaseStartResponse> StartCodiceBaseAsync(CreateCodiceBaseStartRequest request, CancellationToken ct)
        {
            // Nexi takes a codTrans of at most 30 letters and digits.
            var codTrans = Guid.NewGuid().ToString("N")[..30];
            await _store.SaveAsync(new PaymentOrderRecord(codTrans, request.AmountCents, "EUR", "PENDING", request.IdTessera, request.Impianto), ct);

            var checkoutUrl = $"{_conf.PublicBaseUrl.TrimEnd('/')}/payments/nexi/start-page?codTrans={Uri.EscapeDataString(codTrans)}";
            return new CreateCodiceBaseStartResponse(codTrans, checkoutUrl);
        }
    }
}
