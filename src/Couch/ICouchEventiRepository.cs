/*
 * Declares async operations on Nuvola and Ricarica documents, addressed either by a center id or
 * by a center name. Each returns the raw HttpClientResponse so the caller can check success
 * itself.
 */
using MelveFen.Http;
using MelveFen.Models.Nuvola;
using MelveFen.Models.Ricarica;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveFen.Couch
{
    public interface ICouchEventiRepository
    {
        Task<HttpClientResponse> GetNuvolaAsync(string CenterId);

        Task<HttpClientResponse> CheckNuvolaRicaricaAsync(string NomeCentro, int Amount);

        Task<HttpClientResponse> GetNuvolaByNomeCentroAsync(string NomeCentro);
        Task<HttpClientResponse> PutNuvolaAsync(string CenterId, Nuvola NU);
        Task<HttpClientResponse> PutNuvolaByNomeCentroAsync(string NomeCentro, Nuvola NU);

        Task<HttpClientResponse> GetNuvolaFTFAsync(string CenterId);
        /// <summary>
        /// Recharges can be posted by center id or by center name, and the Nuvola variant takes a
        /// RicaricaNuvola.
        /// </summary>
        Task<HttpClientResponse> PostRicaricaAsync(string CenterId, Ricarica Ric);
        Task<HttpClientResponse> PostRicaricaByNomeCentroAsync(string NomeCentro, Ricarica Ric);
        Task<HttpClientResponse> PostRicaricaNuvolaAsync(string CenterId, RicaricaNuvola Ric);


    }
}
