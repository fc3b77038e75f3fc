/*
 * Declares a single cancellable call that starts a CodiceBase payment from a request and returns
 * the start response.
 */
using MelveFen.Models.Nexi;

namespace MelveFen.Services.Nexi
{
    public interface IPaymentService
    {
        Task<CreateCodiceBaseStartResponse> StartCodiceBaseAsync(CreateCodiceBaseStartRequest request, CancellationToken ct);
    }
}
