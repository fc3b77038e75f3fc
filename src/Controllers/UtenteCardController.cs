/*
 * Serves the card endpoints: issuing a token, reading a card by UID, linking a card to a wallet,
 * and creating card documents. Linking first finds the card's center, then loads the wallet and
 * the card from that center. If the wallet is missing, it creates one that holds the card's
 * credit; if it exists, it adds the card's credit to it. Either way the card's credit is then
 * zeroed, the card is pointed at the wallet, and the previous wallet's card count is lowered. If
 * the card cannot be saved, the wallet write is undone. Most outcomes return HTTP 200 with a
 * Risposta whose outcome.success flag tells the caller what happened.
 */
using MelveFen.Couch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using MelveFen.Repository;
using MelveFen.Http;
using MelveFen.Models.Utente;
using MelveFen.Models.Risposta;
using Newtonsoft.Json;
using MelveFen.Models.Authentication;

namespace MelveFen.Controllers
{
    /// <summary>
    /// Because of this attribute every action needs an authenticated caller unless it is marked
    /// AllowAnonymous. Only Authenticate is marked, so a client calls it first to get the token it
    /// sends to the other endpoints.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("[controller]")]
    public class UtenteCardController : ControllerBase
    {
       

        private readonly ILogger<UtenteController> _logger;
        private readonly ICouchUtenteRepository _couchRepository;
        private readonly ICouchEventiRepository _couchEventiRepository;


        /// <summary>
        /// Only Authenticate reads this field.
        /// </summary>
        private readonly IJWTManagerRepository _jWTManager;

        /// <summary>
        /// ASP.NET Core resolves these parameters from dependency injection when it builds the
        /// controller for a request.
        /// </summary>
        public UtenteCardController(ILogger<UtenteController> logger, ICouchUtenteRepository couchRepository, ICouchEventiRepository couchEventiRepository, IJWTManagerRepository jWTManager)
        {
            _logger = logger;
            _couchRepository = couchRepository;
            _couchEventiRepository = couchEventiRepository;
            _jWTManager = jWTManager;
        }


        [AllowAnonymous]
        [HttpPost]
        [Route("authenticate")]
        public IActionResult Authenticate(Users usersdata)//If a user with such username & password exists, it generates a new Token, else it returns unauthorised.
        {
            // A null token means the credentials were rejected, and the action turns that into a
            // 401 response.
            var token = _jWTManager.Authenticate(usersdata);

            if (token == null)
            {
                return Unauthorized();
            }

            return Ok(token);//Returning the generated token
        }



        /// <summary>
        /// Endpoint per ottenere le informazioni su una specifica card utente
        /// Tramite l'id univoco
        /// </summary>
        /// <param name="UID"></param>
        /// <returns></returns>
        [HttpGet("{UID}")]
        public async Task<IActionResult> Get(string UID)
        {
            // Both outcomes return 200, so callers must read RIS.outcome.success. Any failed fetch
            // is reported as "User not found", whatever the cause.
            Risposta RIS = new Risposta();
            var fetchRes = await _couchRepository.GetUtenteByUIDAsync(UID);
            if (fetchRes.IsSuccess)
            {
                // The raw JSON of the stored document becomes the Utente sent back in RIS.data.
                var Utente = JsonConvert.DeserializeObject<Utente>(fetchRes.SuccessContentObject);
                RIS.outcome.success = true;
                RIS.outcome.message = "User found";
                RIS.outcome.description = "User found";
                RIS.data = Utente;
                return new OkObjectResult(RIS);
            }

            RIS.outcome.success = false;
            RIS.outcome.message = "User not found";
            RIS.outcome.description = "User not found";
            return new OkObjectResult(RIS);
        }





        /// <summary>
        /// EndPoint per associare a una card un wallet tramite l'id
        /// della card e l'id del wallet da associare/abbinare
        /// </summary>
        /// <param name="UID"></param>
        /// <param name="walletID"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("{UID}/{walletID}")]
        public async Task<IActionResult> AddUID_to_Account(String UID, String walletID)
        {


            string New_UID = UID;
            Risposta RIS = new Risposta();


            // This default is only a placeholder. It is replaced when the wallet fetch succeeds
            // and is read only in the branch where that fetch succeeded.
            WalletUpdate exsistingWallet = new WalletUpdate();


            DocUtente UT = new DocUtente();



            // The center is looked up from the card UID before any document is read, and both
            // lookups below are scoped to it. Wallet documents carry a "wallet_" prefix, so
            // walletID "42" is looked up as "wallet_42".
            string CenterId = await _couchRepository.GetIdCenter(New_UID);


            var fetchWallet = await _couchRepository.GetWalletAsync("wallet_" + walletID, CenterId);
            if (fetchWallet.IsSuccess)
            {
                exsistingWallet = JsonConvert.DeserializeObject<WalletUpdate>(fetchWallet.SuccessContentObject);
            }


            var fetchRes = await _couchRepository.GetUtenteAsync(New_UID, CenterId);
            if (fetchRes.IsSuccess)
            {

                UT = JsonConvert.DeserializeObject<DocUtente>(fetchRes.SuccessContentObject);

            }






            // A missing card returns here before any write, so every later branch can rely on
            // fetchRes having succeeded and on UT holding the stored card.
            if (!fetchRes.IsSuccess)
            {

                RIS.outcome.success = false;
                RIS.outcome.message = $"{UID} non presente nel DB";
                RIS.outcome.description = $"{UID} non presente nel DB";
                return new OkObjectResult(RIS);


            }

            // This is the branch for a wallet that does not exist yet.
            if (!fetchWallet.IsSuccess && fetchRes.IsSuccess)//Il wallet non esiste e la card è gia presente nel db
            {
                Wallet wallet = new Wallet();
                wallet.Id = "wallet_" + walletID;
                // The new wallet starts with one card and takes the card's whole credit. For
                // example, credito 15 gives importo 15, after which the card's credit is set to 0.
                wallet.ntessere_associate = 1;
                wallet.importo = UT.credito;
                wallet.CreatedOn = DateTime.Now;
                wallet.UpdatedOn = DateTime.Now;
                var resultW = await _couchRepository.PostWalletAsync(wallet, CenterId);
                if (resultW.IsSuccess) //Wallet created 
                {
                    // The previous wallet id is saved before walletId is overwritten, so that
                    // wallet can still be found and its card count lowered afterwards.
                    string oldWalletId = UT.walletId;
                    UT.credito = 0;//Dopo il trasferimento svuota risorce dalla carta
                    UT.walletId = "wallet_" + walletID;
                    // The wallet is written before the card. The card is saved only once the
                    // wallet holds the credit, and a failed save here leads to the undo step
                    // below.
                    var respUtente = await _couchRepository.PutUtenteAsync(UT, CenterId);
                    if (respUtente.IsSuccess)
                    {
                        //Aggiorna vecchio wallet, ora che la card lo ha lasciato
                        if (oldWalletId != "")
                        {
                            // This runs only when the card was linked to a wallet before. The
                            // lookup and the PutWalletAsync result are not checked, so the
                            // response reports success even if the old wallet's count stays
                            // unchanged.
                            var Oldwallet = await _couchRepository.GetWalletAsync(oldWalletId, CenterId);
                            if (Oldwallet.IsSuccess)
                            {

                                WalletUpdate oldWallet = JsonConvert.DeserializeObject<WalletUpdate>(Oldwallet.SuccessContentObject);
                                oldWallet.ntessere_associate = oldWallet.ntessere_associate - 1;
                                oldWallet.UpdatedOn = DateTime.Now;
                                var old = await _couchRepository.PutWalletAsync(oldWallet, CenterId);

                            }
                        }



                        RIS.outcome.success = true;
                        RIS.outcome.message = "Wallet Update successfully";
                        RIS.outcome.description = "Wallet Update successfully ";
                        // The new wallet's balance and id are both returned as strings, under the
                        // keys "importo" and "walletId".
                        var myData = new Dictionary<string, string>
                        {
                            { "importo", wallet.importo.ToString() },
                            { "walletId", wallet.Id }
                            
                        };
                        RIS.data =  myData;
                        return new OkObjectResult(RIS);

                    }

                    //La card tiene il suo credito: il nuovo wallet non deve tenerlo anche lui
                    await _couchRepository.DeleteUtenteAsync(wallet.Id, JsonConvert.DeserializeObject<SavedResult>(resultW.SuccessContentObject).Rev, CenterId);
                    // The call just above passes the new wallet's id and the revision returned by
                    // its creation. The card save failed, so the card keeps its credit.
                    RIS.outcome.success = false;
                    RIS.outcome.message = "Update Utente failed";
                    RIS.outcome.description = "Update Utente failed";
                    return new OkObjectResult(RIS);


                }

                // Creating the wallet failed before anything was written, so the card is
                // unchanged.
                RIS.outcome.success = false;
                RIS.outcome.message = "Wallet create failed";
                RIS.outcome.description = "Wallet create failed";
                return new OkObjectResult(RIS);
             
            }
            // This is the branch where the wallet and the card both exist.
            if (fetchWallet.IsSuccess && fetchRes.IsSuccess)  // Il wallet esiste, card è gia presente nel db
            {

                // The full prefixed id is compared with the card's walletId. If they are equal,
                // the card is already linked to this wallet and the method returns with no writes.
                if ("wallet_" + walletID != UT.walletId)
                {

                    // The wallet gains one card and the card's credit. For example, a wallet with
                    // importo 50 and 2 cards, joined by a card with credito 15, becomes importo 65
                    // with 3 cards.
                    exsistingWallet.ntessere_associate += 1;
                    exsistingWallet.importo = exsistingWallet.importo + UT.credito;
                    exsistingWallet.UpdatedOn = DateTime.Now;
                    // As in the other branch, the wallet is written first. If the card save below
                    // fails, the wallet is restored.
                    var result = await _couchRepository.PutWalletAsync(exsistingWallet, CenterId);
                    if (result.IsSuccess) //Wallet updated 
                    {
                        string oldWalletId = UT.walletId;
                        UT.credito = 0;//Dopo il trasferimento svuota risorce dalla carta
                        UT.walletId = "wallet_" + walletID;
                        var respUtente = await _couchRepository.PutUtenteAsync(UT, CenterId);
                        if (respUtente.IsSuccess)
                        {
                            //Aggiorna vecchio wallet, ora che la card lo ha lasciato
                            if (oldWalletId != "")
                            {
                                // Like the earlier old-wallet step, this lowers the previous
                                // wallet's card count. Its results are not checked.
                                var Oldwallet = await _couchRepository.GetUtenteAsync(oldWalletId, CenterId);
                                if (Oldwallet.IsSuccess)
                                {

                                    WalletUpdate oldWallet = JsonConvert.DeserializeObject<WalletUpdate>(Oldwallet.SuccessContentObject);
                                    oldWallet.ntessere_associate = oldWallet.ntessere_associate - 1;
                                    oldWallet.UpdatedOn = DateTime.Now;
                                    var old = await _couchRepository.PutWalletAsync(oldWallet, CenterId);

                                }
                            }


                            RIS.outcome.success = true;
                            RIS.outcome.message = "Wallet Update successfully";
                            RIS.outcome.description = "Wallet Update successfully ";
                            // Only the new balance is returned, and here the key is "Importo"
                            // rather than the "importo" used when a wallet is created. Clients
                            // must read the key that matches each case.
                            var myData = new Dictionary<string, string>
                            {
                                {"Importo", exsistingWallet.importo.ToString()}
                            };
                            RIS.data = myData;
                            return new OkObjectResult(RIS);

                        }

                        //La card tiene il suo credito: il wallet torna com'era
                        var walletPrima = JsonConvert.DeserializeObject<WalletUpdate>(fetchWallet.SuccessContentObject);
                        // To undo the update, the method takes the wallet exactly as first fetched
                        // and gives it the revision returned by the successful update. The write
                        // then carries the wallet's current revision rather than the stale one
                        // read at the start, which restores the earlier count and balance.
                        walletPrima.Rev = JsonConvert.DeserializeObject<SavedResult>(result.SuccessContentObject).Rev;
                        // The result of this restoring write is not checked.
                        await _couchRepository.PutWalletAsync(walletPrima, CenterId);
                        RIS.outcome.success = false;
                        RIS.outcome.message = "Update Utente failed";
                        RIS.outcome.description = "Update Utente failed";
                        return new OkObjectResult(RIS);


                    }


                    // The wallet update failed, so the card and its credit are unchanged.
                    RIS.outcome.success = false;
                    RIS.outcome.message = "Error update Wallet ";
                    RIS.outcome.description = "WalletID : " + walletID;
                    return new OkObjectResult(RIS);

                }


                RIS.outcome.success = false;
                RIS.outcome.message = "User already associetaed with same Wallet";
                RIS.outcome.description = "User already associetaed with same Wallet";
                return new OkObjectResult(RIS);
            }

            RIS.outcome.success = false;
            RIS.outcome.message = "Unknow wrror";
            RIS.outcome.description = "Unknow wrror";
            return new OkObjectResult(RIS);
        }





        /// <summary>
        /// EndPoint per aggiungere una nuova card al db
        /// </summary>
        /// <param name="id"></param>
        /// <param name="CenterId"></param>
        /// <returns></returns>
        [HttpPost("{id}/{CenterId}")]
        public async Task<IActionResult> PostAsync(string id, string CenterId)
        {
            var Id = id;

            // The new card gets only its id and enrollment time, and every other field keeps its
            // default. The center id from the route decides where the card is stored.
            Utente UT = new Utente();
            UT._id = Id;
            UT.EnrolledOn = DateTime.Now;
            var Result = await _couchRepository.PostUtenteAsync(UT, CenterId);
            if (Result.IsSuccess)
            {
                var json = JsonConvert.DeserializeObject<SavedResult>(Result.SuccessContentObject);
                // On success the reply is 201 Created carrying the store's SavedResult. On failure
                // it is 422 carrying FailedReason.
                return new CreatedResult("Success", json);
            }


            return new UnprocessableEntityObjectResult(Result.FailedReason);
        }



        /// <summary>
        /// EndPoint per aggiungere una nuova card al db
        /// </summary>
        /// <param name="UT"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> PostAsync([FromBody] Utente UT)
        {
            // The server always sets EnrolledOn, replacing any value sent in the body.
            UT.EnrolledOn = DateTime.Now;
           
            // Unlike the route overload, this call passes no center id.
            var Result = await _couchRepository.PostUtenteAsync(UT);//Ritorna SavedResult
            
            if (Result.IsSuccess)
            {
                var json = JsonConvert.DeserializeObject<SavedResult>(Result.SuccessContentObject);
                return new CreatedResult("Success", json);
            }


            return new UnprocessableEntityObjectResult(Result.FailedReason);
        }


    }
}
