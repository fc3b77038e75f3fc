/*
 * Declares async access to user and wallet documents, mostly scoped by a center id, with each call
 * returning an HttpClientResponse. WalletController reads successful results through
 * SuccessContentObject.
 */
using MelveFen.Http;
using MelveFen.Models.Utente;
using Microsoft.AspNetCore.Mvc;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Security.Cryptography;

namespace MelveFen.Couch
{
    public interface ICouchUtenteRepository
    {
        Task<HttpClientResponse> GetUtenteAsync(string id, string CenterId);
        Task<HttpClientResponse> GetUtenteByUIDAsync(string id);
        Task<HttpClientResponse> GetUtenteByEmailAsync(string email, string password);
        Task<string> GetIdCenter(string id);
        Task<HttpClientResponse> AddCreditoAsync(string UID, int Amount);
        Task<HttpClientResponse> AddAssociatedCardAsync(string UID_Master, string UID_Slave, string impianto);
        Task<HttpClientResponse> DeleteAssociatedCardAsync(string UID_Master, string UID_Slave, string impianto);
        /// <summary>
        /// WalletController passes the full id here, already prefixed with "wallet_".
        /// </summary>
        Task<HttpClientResponse> GetWalletAsync(string id_wallet, string CenterId);
        Task<HttpClientResponse> PostUtenteAsync(Models.Utente.Utente UT, string CenterId);
        Task<HttpClientResponse> PostUtenteAsync(Models.Utente.Utente UT);
        Task<HttpClientResponse> PostWalletAsync(Wallet UT, string CenterId);
        Task<HttpClientResponse> PutUtenteAsync(DocUtente update, string CenterId);
        /// <summary>
        /// Wallet updates take a WalletUpdate, while PostWalletAsync takes a Wallet.
        /// </summary>
        Task<HttpClientResponse> PutWalletAsync(WalletUpdate update, string CenterId);
        /// <summary>
        /// Deletion needs both the document id and a revision string.
        /// </summary>
        Task<HttpClientResponse> DeleteUtenteAsync(string id, string rev, string CenterId);

    }
}
