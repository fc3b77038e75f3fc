/*
 * Provides authenticated HTTP endpoints that read a wallet, add credit to it, create a wallet for
 * a user, and link a user to an existing wallet, with all data kept through ICouchUtenteRepository
 * under a center id. Wallet documents are stored under the public wallet id with a "wallet_"
 * prefix. Creating or joining a wallet moves the user's credito into the wallet's importo and sets
 * it to zero on the user; the wallet is written first, and the user is written only if that write
 * succeeded. Every action answers HTTP 200, and the real result is in the Risposta's outcome
 * fields.
 */
using MelveFen.Couch;
using MelveFen.Http;
using MelveFen.Models.Utente;
using MelveFen.Repository;
using MelveFen.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace MelveFen.Controllers
{

    /// <summary>
    /// Because [Authorize] is on the class, every action needs an authenticated caller; the class
    /// route gives Wallet/..., except for action routes that start with a slash.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("[controller]")]
    public class WalletController : ControllerBase
    {

        private readonly ILogger<UtenteController> _logger;
        private readonly ICouchUtenteRepository _couchRepository;
        private readonly IJWTManagerRepository _jWTManager;


        public WalletController(ILogger<UtenteController> logger, ICouchUtenteRepository couchRepository, IJWTManagerRepository jWTManager)
        {
            _logger = logger;
            _couchRepository = couchRepository;
            _jWTManager = jWTManager;
        }


        /// <summary>
        /// GET Wallet/{WalletId}/{CenterId} returns the balance and the linked-card count as
        /// strings, or success=false.
        /// </summary>
        [HttpGet("{WalletId}/{CenterId}")]
        public async Task<IActionResult> Get(string WalletId, string CenterId)
        {

            Models.Risposta.Risposta RIS = new Models.Risposta.Risposta();
            // The stored id carries the prefix, so WalletId "abc" looks up document "wallet_abc"
            // in the given center.
            var wallet = await _couchRepository.GetWalletAsync("wallet_" + WalletId, CenterId);
            if (wallet.IsSuccess)
            {
                Wallet x = JsonConvert.DeserializeObject<Wallet>(wallet.SuccessContentObject);

                RIS.outcome.success = true;
                RIS.outcome.message = "Find Wallet";
                RIS.outcome.description = "Fine Wallet " + WalletId;
                // Both numbers are sent as strings in a dictionary keyed Importo and
                // Num_Tessere_Associate.
                RIS.data = new Dictionary<string, string>() {
                    { "Importo", x.importo.ToString() },
                    { "Num_Tessere_Associate", x.ntessere_associate.ToString() }
                };
                return Ok(RIS);
            }
            // Any failed lookup is reported as "not found", not only a missing document, and the
            // status code is still 200.
            RIS.outcome.success = false;
            RIS.outcome.message = "Wallet not found";
            RIS.outcome.description = "Wallet not found";
            return Ok(RIS);
        }


        /// <summary>
        /// CenterId is not in the route template, so it is bound from the query string; route
        /// values match walletID to WalletId without regard to case.
        /// </summary>
        [HttpPut]
        [Route("{walletID}/{amount}")]
        public async Task<IActionResult> Buy_Credit(string WalletId, int amount, string CenterId)
        {
            Models.Risposta.Risposta RIS = new Models.Risposta.Risposta();
            var wallet = await _couchRepository.GetWalletAsync("wallet_" + WalletId, CenterId);
            if (wallet.IsSuccess)
            {
                // The document is read as WalletUpdate, the type PutWalletAsync takes, so what was
                // read is what gets written back.
                WalletUpdate WALL = JsonConvert.DeserializeObject<WalletUpdate>(wallet.SuccessContentObject);
                // Example: a stored importo of 30 and an amount of 20 give 50, which is both saved
                // and returned.
                WALL.importo += amount;
                WALL.UpdatedOn = DateTime.Now;

                var put = await _couchRepository.PutWalletAsync(WALL, CenterId);
                // New totals are returned only when the write succeeds; a failed write returns
                // success=false and no data.
                if (put.IsSuccess)
                {
                    RIS.outcome.success = true;
                    RIS.outcome.message = "Wallet Update";
                    RIS.outcome.description = "Wallet Update";
                    RIS.data = new Dictionary<string, string>() {
                        {"Importo",WALL.importo.ToString() },
                        {"Num_Tessere_Associate",WALL.ntessere_associate.ToString() }
                    };
                    return Ok(RIS);
                }
                else
                {
                    RIS.outcome.success = false;
                    RIS.outcome.message = "Wallet Update Fail";
                    RIS.outcome.description = "Wallet Update Fail";
                    return Ok(RIS);
                }
            }
            RIS.outcome.success = false;
            RIS.outcome.message = "Wallet not found";
            RIS.outcome.description = "Wallet not found";
            return Ok(RIS);
        }





        /// <summary>
        /// Because the route starts with a slash, the path is /GeneraWallet/{UID}/{CenterId}/ with
        /// no Wallet prefix.
        /// </summary>
        [HttpPut]
        [Route("/GeneraWallet/{UID}/{CenterId}/")]
        public async Task<IActionResult> GeneraWallAsync(string Uid, string CenterId)
        {
            Models.Risposta.Risposta RIS = new Models.Risposta.Risposta();
            var UID = Uid;
            var user = await _couchRepository.GetUtenteAsync(UID, CenterId);
            if (user.IsSuccess)
            {
                DocUtente exsistingUtente = JsonConvert.DeserializeObject<DocUtente>(user.SuccessContentObject);
                // Only a user whose walletId is null gets a new wallet; otherwise the request is
                // refused, and the message names the user id.
                if (exsistingUtente.walletId == null)
                {


                    Guid myUuid = Guid.NewGuid();
                    byte[] guidBytes = myUuid.ToByteArray();
                    // Each of the 16 GUID bytes is XORed with the byte at the mirrored position (i
                    // with 15-i), so the resulting array reads the same forwards and backwards.
                    guidBytes = guidBytes.Zip(guidBytes.Reverse(), (b0, b1) => (byte)(b0 ^ b1)).ToArray();
                    // Base64 of 16 bytes is 24 characters; '/' and '+' become '_' and '-' so the
                    // id fits in a URL path, and only the first 10 characters are kept as the
                    // wallet id.
                    string UidWallet = Convert.ToBase64String(guidBytes).Replace('/', '_').Replace('+', '-').Substring(0, 10);


                    Wallet wallet = new Wallet();
                    wallet.Id = "wallet_" + UidWallet;
                    // The new wallet starts with one linked card, this user, and takes over the
                    // user's credito as its balance.
                    wallet.ntessere_associate = 1;
                    wallet.importo = exsistingUtente.credito;
                    wallet.CreatedOn = DateTime.Now;
                    wallet.UpdatedOn = DateTime.Now;
                    // The wallet is posted first; the user, now holding the new walletId and zero
                    // credito, is put only if that post succeeded, and otherwise CreateWall's
                    // failure becomes the result.
                    var CreateWall = await _couchRepository.PostWalletAsync(wallet, CenterId);
                    exsistingUtente.walletId = "wallet_" + UidWallet;
                    exsistingUtente.credito = 0;
                    var Update = CreateWall.IsSuccess ? await _couchRepository.PutUtenteAsync(exsistingUtente, CenterId) : CreateWall;



                    if (Update.IsSuccess)
                    {
                        RIS.outcome.success = true;
                        // The reported id has no "wallet_" prefix, which is the form that Get and
                        // Buy_Credit expect.
                        RIS.outcome.message = "Wallet " + UidWallet + " create";
                        RIS.outcome.description = "Wallet " + UidWallet + " create";
                        return Ok(RIS);
                    }
                    else
                    {
                        RIS.outcome.success = false;
                        RIS.outcome.message = "Error during create Wallet ";
                        RIS.outcome.description = "Error during create Wallet ";
                        return Ok(RIS);
                    }

                }
                else
                {

                    RIS.outcome.success = false;
                    RIS.outcome.message = $"{UID} con wallet già associato";
                    RIS.outcome.description = $"{UID} con wallet già associato";
                    return Ok(RIS);
                }
            }
            RIS.outcome.success = false;
            RIS.outcome.message = "User not found";
            RIS.outcome.description = "User not found";

            return Ok(RIS);
        }


        /// <summary>
        /// The absolute route /AssociaUIDWallet/{UID}/{CenterId}/{WalletId} links a user to an
        /// existing wallet and merges the user's credito into it.
        /// </summary>
        [HttpPut]
        [Route("/AssociaUIDWallet/{UID}/{CenterId}/{WalletId}")]
        public async Task<IActionResult> AssociaUIDWallAsync(string Uid, string CenterId, string WalletId)
        {
            Models.Risposta.Risposta RIS = new Models.Risposta.Risposta();
            var UID = Uid;
            var user = await _couchRepository.GetUtenteAsync(UID, CenterId);
            if (user.IsSuccess)
            {

                DocUtente exsistingUtente = JsonConvert.DeserializeObject<DocUtente>(user.SuccessContentObject);
                // WalletId comes without its prefix, in the same form that GeneraWallAsync
                // reports.
                var wallet = await _couchRepository.GetWalletAsync("wallet_" + WalletId, CenterId);
                if (wallet.IsSuccess)
                {
                    Wallet exsistingWallet = JsonConvert.DeserializeObject<Wallet>(wallet.SuccessContentObject);

                    // Example: a wallet with importo 50 and 1 card, joined by a user with credito
                    // 20, ends with importo 70 and 2 cards, and the user's credito becomes 0.
                    exsistingWallet.ntessere_associate += 1;
                    exsistingWallet.UpdatedOn = DateTime.Now;
                    exsistingWallet.importo += exsistingUtente.credito;

                    // The changed wallet is saved through PostWalletAsync; the user is written
                    // only after that save succeeds, the same order as in GeneraWallAsync.
                    var ModWall = await _couchRepository.PostWalletAsync(exsistingWallet, CenterId);
                    exsistingUtente.walletId = exsistingWallet.Id;
                    exsistingUtente.credito = 0;
                    var Update = ModWall.IsSuccess ? await _couchRepository.PutUtenteAsync(exsistingUtente, CenterId) : ModWall;
                    if (Update.IsSuccess)
                    {
                        RIS.outcome.success = true;
                        RIS.outcome.message = "UID associated to Wallet " + exsistingWallet.Id + " create";
                        RIS.outcome.description = "UID associated to Wallet " + exsistingWallet.Id + " create";
                        return Ok(RIS);
                    }
                    else
                    {
                        RIS.outcome.success = false;
                        RIS.outcome.message = "Error during create Wallet ";
                        RIS.outcome.description = "Error during create Wallet ";
                        return Ok(RIS);
                    }

                }
                else
                {

                    RIS.outcome.success = false;
                    RIS.outcome.message = "Wallet doesn't exists";
                    RIS.outcome.description = "Wallet doesn't exists";
                    return Ok(RIS);
                }
            }
            RIS.outcome.success = false;
            RIS.outcome.message = "User not found";
            RIS.outcome.description = "User not found";

            return Ok(RIS);
        }
    }
}
