/*
 * Serves the card and wallet endpoints of the API, with most of the work done by the repositories.
 * Each handler reads documents through them, turns the JSON into model objects with Newtonsoft,
 * changes them and writes them back. Most handlers reply 200 with a Risposta envelope whose
 * outcome.success flag tells success from failure. Authenticate and PostAsync are the exceptions
 * and use HTTP status codes instead. When a handler writes twice and the second write fails, it
 * undoes the first: a wallet is deleted or restored, or credit is taken back.
 */
using MelveFen.Couch;
using MelveFen.Http;
using MelveFen.Models.Authentication;
using MelveFen.Models.Nuvola;
using MelveFen.Models.Ricarica;
using MelveFen.Models.Risposta;
using MelveFen.Models.Utente;
using MelveFen.Repository;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveFen.Controllers
{
    /// <summary>
    /// Every action needs authorization except Authenticate, which opts out with AllowAnonymous.
    /// Relative routes sit under /Utente, but the two routes starting with "/" skip that prefix.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("[controller]")]
    public class UtenteController : ControllerBase
    {
        private readonly ILogger<UtenteController> _logger;
        /// <summary>
        /// Reads and writes both card documents and wallet documents; the wallet ones are keyed as
        /// "wallet_" plus an id.
        /// </summary>
        private readonly ICouchUtenteRepository _couchRepository;
        /// <summary>
        /// Used only by RicaAsync, for the cloud document and the recharge record of a site.
        /// </summary>
        private readonly ICouchEventiRepository _couchEventiRepository;
        private readonly IJWTManagerRepository _jWTManager;

        public UtenteController(ILogger<UtenteController> logger, ICouchUtenteRepository couchRepository, ICouchEventiRepository couchEventiRepository, IJWTManagerRepository jWTManager)
        {
            _logger = logger;
            _couchRepository = couchRepository;
            _couchEventiRepository = couchEventiRepository;
            _jWTManager = jWTManager;
        }

        [AllowAnonymous]
        [HttpPost]
        [Route("authenticate")]
        public IActionResult Authenticate(Users usersdata)
        {
            // A null token becomes a 401 with no body; any other value goes back as the body of a
            // 200 reply.
            var token = _jWTManager.Authenticate(usersdata);

            if (token == null)
            {
                return Unauthorized();
            }

            return Ok(token);
        }


        /// <summary>
        /// Turns a decimal card number into the decimal value of its bytes in reverse order. For
        /// example, 305419896 is hex 12345678, whose reversed bytes 78563412 give 2018915346. Input
        /// that is not an unsigned decimal number makes Convert.ToUInt64 throw.
        /// </summary>
        string GiraUID(string UID_TESSERA)
        {

            UInt64 UID = Convert.ToUInt64(UID_TESSERA);
            // "X8" gives at least eight hex digits, and larger values keep all of theirs.
            string HEXUID = UID.ToString("X8");
            // An odd digit count gets one leading zero so the string splits into whole bytes;
            // "123456789" becomes "0123456789".
            HEXUID = HEXUID.PadLeft(HEXUID.Length + HEXUID.Length % 2, '0');
            System.Text.StringBuilder sbUID = new System.Text.StringBuilder();
            // Walks the two-digit pairs from the end, so byte order flips while the digits inside
            // each byte stay in place.
            for (int i = HEXUID.Length - 2; i >= 0; i = i - 2)
            {
                string SUB = HEXUID.Substring(i, 2);
                sbUID.Append(SUB);
            }
            UInt64 UID_GIRATO = Convert.ToUInt64(sbUID.ToString(), 16);

            // Left-pads to at least ten digits, so small results such as 18 come out as
            // "0000000018".
            return UID_GIRATO.ToString("0000000000");
        }

        [HttpGet("{id}/{CenterId}")]
        public async Task<IActionResult> Get(String id, string CenterId)
        {
            string ID = id;

            Risposta RIS = new Risposta();

            // Any failed read, not only a missing document, is reported as "User not found", still
            // with HTTP 200.
            HttpClientResponse result = await _couchRepository.GetUtenteAsync(ID,CenterId);
            if (result.IsSuccess)
            {
                // The data field carries the whole Utente document as read.
                var server_response = JsonConvert.DeserializeObject<Utente>(result.SuccessContentObject);
                RIS.outcome.success = true;
                RIS.outcome.message = "User found";
                RIS.outcome.description = "User found";
                RIS.data = server_response;
                return new OkObjectResult(RIS);
            }
            else
            {
                RIS.outcome.success = false;
                RIS.outcome.message = "User not found";
                RIS.outcome.description = "User not found";
                return new OkObjectResult(RIS);
            }
        }

        /// <summary>
        /// Same reply shape as Get, but the lookup goes by UID alone, with no center.
        /// </summary>
        [HttpGet("{id}")]
        public async Task<IActionResult> Get_by_UID(String id)
        {
            string UID = id;

            Risposta RIS = new Risposta();

            HttpClientResponse result = await _couchRepository.GetUtenteByUIDAsync(UID);
            if (result.IsSuccess)
            {
                var server_response = JsonConvert.DeserializeObject<Utente>(result.SuccessContentObject);
                RIS.outcome.success = true;
                RIS.outcome.message = "User found";
                RIS.outcome.description = "User found";
                RIS.data = server_response;
                return new OkObjectResult(RIS);
            }
            else
            {
                RIS.outcome.success = false;
                RIS.outcome.message = "User not found";
                RIS.outcome.description = "User not found";
                return new OkObjectResult(RIS);
            }
        }

        /// <summary>
        /// Moves a card onto wallet "wallet_" + walletID and carries the card's credit over into
        /// that wallet. It creates the wallet if the wallet is missing. It also lowers the card
        /// count of the wallet the card leaves.
        /// </summary>
        [HttpGet]
        [Route("{UID}/{walletID}/{CenterId}")]
        public async Task<IActionResult> AddUID_to_Account(string UID, string walletID, string CenterId)
        {
            string New_UID = UID;
            Risposta RIS = new Risposta();
            WalletUpdate exsistingWallet = new WalletUpdate();

            DocUtente UT = new DocUtente();

            // The wallet is read through the card lookup by its prefixed id. A failed read is not
            // an error here; it selects the branch that creates the wallet.
            HttpClientResponse result = await _couchRepository.GetUtenteAsync("wallet_" + walletID,CenterId);
            if (result.IsSuccess)
            {
                exsistingWallet = JsonConvert.DeserializeObject<WalletUpdate>(result.SuccessContentObject);
            }


            HttpClientResponse Newuser = await _couchRepository.GetUtenteAsync(New_UID, CenterId);
            if (Newuser.IsSuccess)
            {
                UT = JsonConvert.DeserializeObject<DocUtente>(Newuser.SuccessContentObject);
            }

            // The card is checked first, so a missing card fails whatever state the wallet is in.
            if (Newuser.IsSuccess == false )
            {
                RIS.outcome.success = false;
                RIS.outcome.message = $"{UID} non presente nel DB";
                RIS.outcome.description = $"{UID} non presente nel DB";
                return new OkObjectResult(RIS);
            }
            else if (result.IsSuccess == false && Newuser.IsSuccess == true) 
            {

                
                // Creo nuovo wallet

                Wallet w = new Wallet();
                w.Id = "wallet_" + walletID;
                w.ntessere_associate = 1;
                // The new wallet starts with the card's own credit and one card. A card holding
                // 300 makes a wallet of 300 with ntessere_associate 1.
                w.importo = UT.credito;
                w.CreatedOn = DateTime.Now;
                w.UpdatedOn = DateTime.Now;

                HttpClientResponse resul_create_wallet = await _couchRepository.PostWalletAsync(w, CenterId);
                if (resul_create_wallet.IsSuccess == false)
                {
                    RIS.outcome.success = false;
                    RIS.outcome.message = "Wallet create failed";
                    RIS.outcome.description = "Wallet create failed";
                    return new OkObjectResult(RIS);
                }
                else
                {

                    // The previous wallet id is kept before being overwritten, so that wallet's
                    // count can be lowered after the card moves.
                    string oldWalletId = UT.walletId;
                    UT.credito = 0;
                    // Credit now lives only in the wallet, so the card is zeroed. Zeroing it and
                    // repointing it go out in a single PUT.
                    UT.walletId = "wallet_" + walletID;

                    HttpClientResponse resul_update_utente = await _couchRepository.PutUtenteAsync(UT, CenterId);
                    if (resul_update_utente.IsSuccess)
                    {
                        // Update old Wallet, once the card has left it --
                        if (oldWalletId != "")
                        {
                            // The outcome of lowering the old wallet's count does not change the
                            // reply; a failed read or write there is passed over.
                            HttpClientResponse OldWallet = await _couchRepository.GetWalletAsync(oldWalletId, CenterId);
                            if (OldWallet.IsSuccess)
                            {
                                WalletUpdate oldWalletexsisting = JsonConvert.DeserializeObject<WalletUpdate>(OldWallet.SuccessContentObject);
                                // One card has left the old wallet: a count of 3 becomes 2.
                                oldWalletexsisting.ntessere_associate = oldWalletexsisting.ntessere_associate - 1;
                                oldWalletexsisting.UpdatedOn = DateTime.Now;

                                HttpClientResponse resul_Update_wallet = await _couchRepository.PutWalletAsync(oldWalletexsisting, CenterId);
                            }

                        }
                        // End Update old wallet //

                        RIS.outcome.success = true;
                        RIS.outcome.message = "Wallet Update successfully";
                        RIS.outcome.description = "Wallet Update successfully ";

                        // The reply data gives the new wallet's balance and id as strings, under
                        // lowercase keys.
                        Dictionary<string, string> my = new Dictionary<string, string>();
                        my.Add("importo", w.importo.ToString());
                        my.Add("walletId", w.Id);
                        RIS.data = my;

                        return new OkObjectResult(RIS);
                    }
                    else
                    {
                        // The card keeps its credit, so the new wallet must not hold it too
                        await _couchRepository.DeleteUtenteAsync(w.Id, JsonConvert.DeserializeObject<SavedResult>(resul_create_wallet.SuccessContentObject).Rev, CenterId);
                        // Reached after the new wallet was deleted with the revision returned by
                        // its creation, so no wallet is left holding a copy of the card's credit.
                        RIS.outcome.success = false;
                        RIS.outcome.message = "Update Utente failed";
                        RIS.outcome.description = "Update Utente failed";
                        return new OkObjectResult(RIS);
                    }
                }

            }
            else if (result.IsSuccess == true && Newuser.IsSuccess == true)
            {


                // Controllo se si sta riassociando al proprio wallet //
                if ("wallet_" + walletID != UT.walletId)
                {
                    // Update New wallet

                    exsistingWallet.ntessere_associate = exsistingWallet.ntessere_associate + 1;
                    // The card's credit is added to the wallet. A wallet of 500 joined by a card
                    // holding 200 becomes 700, with the card set to 0 once its own update
                    // succeeds.
                    exsistingWallet.importo = exsistingWallet.importo + UT.credito;
                    exsistingWallet.UpdatedOn = DateTime.Now;

                    // The wallet is written before the card. A failure here leaves both documents
                    // untouched and returns "Error update Wallet".
                    HttpClientResponse resul_Update_wallet = await _couchRepository.PutWalletAsync(exsistingWallet, CenterId);
                    if (resul_Update_wallet.IsSuccess)
                    {
                        // Captured before walletId is overwritten so the old wallet can be found
                        // afterwards.
                        string oldWalletId = UT.walletId;
                        UT.credito = 0;
                        UT.walletId = "wallet_" + walletID;

                        HttpClientResponse resul_update_utente = await _couchRepository.PutUtenteAsync(UT, CenterId);
                        if (resul_update_utente.IsSuccess)
                        {
                            // Update old Wallet, once the card has left it --
                            if (oldWalletId != "")
                            {
                                // Same bookkeeping as in the new-wallet branch: a failed read or
                                // write of the old wallet does not affect the reply.
                                HttpClientResponse OldWallet = await _couchRepository.GetUtenteAsync(oldWalletId, CenterId);
                                if (OldWallet.IsSuccess)
                                {
                                    WalletUpdate oldWalletexsisting = JsonConvert.DeserializeObject<WalletUpdate>(OldWallet.SuccessContentObject);
                                    oldWalletexsisting.ntessere_associate = oldWalletexsisting.ntessere_associate - 1;
                                    oldWalletexsisting.UpdatedOn = DateTime.Now;

                                    HttpClientResponse resul_Update_old_wallet = await _couchRepository.PutWalletAsync(oldWalletexsisting, CenterId);
                                }

                            }
                            // End Update old wallet //

                            RIS.outcome.success = true;
                            RIS.outcome.message = "Wallet Update successfully";
                            RIS.outcome.description = "Wallet Update successfully ";

                            Dictionary<string, string> my = new Dictionary<string, string>();
                            // This branch reports only the balance, under "Importo" with a capital
                            // letter. The new-wallet branch uses lowercase "importo" and also adds
                            // "walletId".
                            my.Add("Importo", exsistingWallet.importo.ToString());
                            RIS.data = my;
                            return new OkObjectResult(RIS);
                        }
                        else
                        {
                            // The card keeps its credit: the wallet goes back as it was read
                            WalletUpdate walletPrima = JsonConvert.DeserializeObject<WalletUpdate>(result.SuccessContentObject);
                            // The restored copy needs the revision produced by the write just
                            // made. Otherwise the PUT would carry the older revision that write
                            // replaced.
                            walletPrima.Rev = JsonConvert.DeserializeObject<SavedResult>(resul_Update_wallet.SuccessContentObject).Rev;
                            await _couchRepository.PutWalletAsync(walletPrima, CenterId);
                            RIS.outcome.success = false;
                            RIS.outcome.message = "Update Utente failed";
                            RIS.outcome.description = "Update Utente failed";
                            return new OkObjectResult(RIS);
                        }
                    }
                    else
                    {
                        RIS.outcome.success = false;
                        RIS.outcome.message = "Error update Wallet ";
                        // The description carries the requested wallet id so the caller can see
                        // which wallet could not be written.
                        RIS.outcome.description = "WalletID : " + walletID;
                        return new OkObjectResult(RIS);
                    }
                }
                else
                {
                    // The card already points at this wallet, so nothing is written and the count
                    // and balance are not counted twice.
                    RIS.outcome.success = false;
                    RIS.outcome.message = "User already associetaed with same Wallet";
                    RIS.outcome.description = "User already associetaed with same Wallet";
                    return new OkObjectResult(RIS);
                }

            }
            else
            {
                RIS.outcome.success = false;
                RIS.outcome.message = "Unknow wrror";
                RIS.outcome.description = "Unknow wrror";
                return new OkObjectResult(RIS);
            }
        }

        [HttpPost("{id}/{CenterId}")]
        public async Task<IActionResult> PostAsync(string id, string CenterId)
        {
            // The stored _id is the byte-reversed form from GiraUID, not the number posted.
            // Lookups by id later must use that reversed value.
            string UID = GiraUID(id);
            Utente user = new Utente();
            user._id = UID;
            user.EnrolledOn = DateTime.Now;

            HttpClientResponse response = await _couchRepository.PostUtenteAsync(user, CenterId);
            if (response.IsSuccess)
            {
                var mySavedResult = JsonConvert.DeserializeObject<SavedResult>(response.SuccessContentObject);
                // Replies 201 with the saved result. A failed write replies 422 carrying the
                // repository's failure reason.
                return new CreatedResult("Success", mySavedResult);
            }
            else
            {
                return new UnprocessableEntityObjectResult(response.FailedReason);
            }
        }




        /// <summary>
        /// The leading "/" makes this route /Black/{UID}/{CenterId}, outside the /Utente prefix.
        /// Route values match parameter names regardless of case, so UID binds to Uid.
        /// </summary>
        [HttpPut]
        [Route("/Black/{UID}/{CenterId}")]
        public async Task<IActionResult> PutAsync(string Uid, string CenterId)
        {
            Risposta RIS = new Risposta();
            string UID = Uid;

            HttpClientResponse result = await _couchRepository.GetUtenteAsync(UID, CenterId);
            if (result.IsSuccess)
            {
                DocUtente server_respose = JsonConvert.DeserializeObject<DocUtente>(result.SuccessContentObject);

                // Only a black value of 0 is changed to 1. Any other value leaves the document as
                // read, yet it is still written back and reported as added to the list.
                if (server_respose.black == 0)
                {
                    server_respose.black = 1;
                    server_respose.UpdatedOn = DateTime.Now;
                }

                HttpClientResponse result_update = await _couchRepository.PutUtenteAsync(server_respose, CenterId);
                if (result_update.IsSuccess)
                {
                    RIS.outcome.success = true;
                    RIS.outcome.message = $"{Uid} insert into black list";
                    RIS.outcome.description = $"{Uid} insert into black list";
                    return new OkObjectResult(RIS);

                }
                else
                {
                    RIS.outcome.success = false;
                    RIS.outcome.message = "Update Utente failed";
                    RIS.outcome.description = "Update Utente failed";
                    return new OkObjectResult(RIS);
                }

            }
            else
            {
                RIS.outcome.success = false;
                RIS.outcome.message = "User not found";
                RIS.outcome.description = "User not found";
                return new OkObjectResult(RIS);
            }
        }



        /// <summary>
        /// Tops up a card's credit and draws the same amount from the cloud document of the card's
        /// site. It also logs a recharge record carrying the balances from before the top-up. The
        /// absolute route sits outside /Utente.
        /// </summary>
        [HttpPost]
        [Route("/Ricarica/{UID}/{Amount}")]
        public async Task<IActionResult> RicaAsync(string Uid, int Amount)
        {
            Risposta RIS = new Risposta();
            // Only negative amounts are rejected, so a zero top-up goes through every write.
            if (Amount < 0)
            {
                RIS.outcome.success = false;
                RIS.outcome.message = "Invalid amount";
                RIS.outcome.description = "Invalid amount";
                return new OkObjectResult(RIS);
            }
            // The card is found by UID alone. Its impianto field then picks the cloud document and
            // the site where the recharge record is written.
            HttpClientResponse UID_request = await _couchRepository.GetUtenteByUIDAsync(Uid);
            if (UID_request.IsSuccess)
            {
                Utente user_exsisting = JsonConvert.DeserializeObject<Utente>(UID_request.SuccessContentObject);

                HttpClientResponse cloud_request = await _couchEventiRepository.GetNuvolaByNomeCentroAsync(user_exsisting.impianto);
                if (cloud_request.IsSuccess)
                {
                    var cloud_detail = JsonConvert.DeserializeObject<Nuvola>(cloud_request.SuccessContentObject);

                    // Credit is added first, so the failure path further down can take it back
                    // with the negated amount.
                    HttpClientResponse result_update = await _couchRepository.AddCreditoAsync(Uid, Amount);
                    if (result_update.IsSuccess)
                    {
                        Ricarica ric = new Ricarica();
                        ric.uid = Uid;
                        ric.importo = Amount;
                        // Both previous balances come from documents read before the top-up, so
                        // they hold the values from before this recharge.
                        ric.credito_precedente = (int)user_exsisting.credito;
                        ric.credito_nuvola_precedente = cloud_detail.importo;
                        ric.walletid = user_exsisting.walletId;
                        ric.id_rfid = "APIDocciaPay";

                        HttpClientResponse result_ricarica = await _couchEventiRepository.PostRicaricaByNomeCentroAsync(user_exsisting.impianto, ric);
                        // The cloud balance drops by the amount: 10000 minus 1250 leaves 8750.
                        cloud_detail.importo -= Amount;

                        // If the recharge record could not be written, the cloud write is skipped.
                        // That failure then flows into the check below and triggers the credit
                        // reversal.
                        HttpClientResponse result_update_nuvola = result_ricarica.IsSuccess ? await _couchEventiRepository.PutNuvolaByNomeCentroAsync(user_exsisting.impianto, cloud_detail) : result_ricarica;
                        if (result_update_nuvola.IsSuccess)
                        {
                            RIS.outcome.success = true;
                            // The amount is in hundredths: 1250 reads "12.50 EUR". The decimal
                            // separator follows the server's current culture.
                            RIS.outcome.message = ((float)Amount / 100).ToString("0.00") + " EUR add to the wallet";
                            RIS.outcome.description = ((float)Amount / 100).ToString("0.00") + " EUR add to the wallet";
                            return new OkObjectResult(RIS);
                        }
                        else
                        {
                            // the cloud was not charged: take back the credit just added
                            await _couchRepository.AddCreditoAsync(Uid, -Amount);
                            RIS.outcome.success = false;
                            RIS.outcome.message = "Update Walet failed";
                            RIS.outcome.description = "Update Wallet failed";
                            return new OkObjectResult(RIS);
                        }
                    }
                    else
                    {
                        // No credit was added when this fails, so there is nothing to undo.
                        RIS.outcome.success = false;
                        RIS.outcome.message = "Error update credito";
                        RIS.outcome.description = "Error update credito";
                        return new OkObjectResult(RIS);
                    }
                }
                else
                {
                    RIS.outcome.success = false;
                    RIS.outcome.message = "Error cloud non found";
                    RIS.outcome.description = "Error Cloud not found";
                    return new OkObjectResult(RIS);
                }
            }
            else
            {
                RIS.outcome.success = false;
                RIS.outcome.message = "User Not found";
                RIS.outcome.description = "User Not found";
                return new OkObjectResult(RIS);
            }
        }
    }
}
