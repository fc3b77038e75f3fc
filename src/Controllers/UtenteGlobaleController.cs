/*
 * Exposes an HTTP API that looks up user records, creates card records and moves cards and their
 * credit between wallets, all through the injected user repository. Every action except token
 * issuance requires an authenticated caller. Most actions call the repository, deserialize the
 * JSON success payload with Newtonsoft.Json and wrap the outcome in a Risposta. That Risposta is
 * returned with status 200 even on failure, so callers must read outcome.success. Wallet documents
 * are addressed as "wallet_" plus the wallet id, and a card points to its wallet through its
 * walletId field. The wallet move performs several dependent writes in sequence and undoes earlier
 * writes by hand when a later one fails.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MelveFen.Couch;
using MelveFen.Models.Utente;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Security.Cryptography;
using MelveFen.Models.Risposta;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using MelveFen.Http;
using Microsoft.Extensions.Hosting;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using MelveFen.Repository;
using MelveFen.Models.Authentication;

namespace MelveFen.Controllers
{
    /// <summary>
    /// Applies to every action unless the action is marked AllowAnonymous, as Authenticate is.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("[controller]")]
    public class UtenteGlobaleController : ControllerBase
    {
        private readonly ILogger<UtenteController> _logger;
        private readonly ICouchUtenteRepository _couchRepository;
        private readonly ICouchEventiRepository _couchEventiRepository;
        private readonly IJWTManagerRepository _jWTManager;

        public UtenteGlobaleController(ILogger<UtenteController> logger,
            ICouchUtenteRepository couchRepository,
            ICouchEventiRepository couchEventiRepository,
            IJWTManagerRepository jWTManager)
        {
            _logger = logger;
            _couchRepository = couchRepository;
            _couchEventiRepository = couchEventiRepository;
            _jWTManager = jWTManager;
        }

        /// <summary>
        /// AllowAnonymous lifts the class-level Authorize, so a caller without a token can obtain
        /// one here.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        [Route("authenticate")]
        public IActionResult Authenticate(Users usersdata)
        {
            var token = _jWTManager.Authenticate(usersdata);

            // A null token from the manager means the credentials were rejected and is answered
            // with 401; otherwise the token object is returned with 200.
            if (token == null)
            {
                return Unauthorized();
            }

            return Ok(token);
        }

        //helper
        private string GiraUID(string UID_TESSERA)
        {
            // Reverses the byte order of a card number given as a decimal string. Convert.ToUInt64
            // throws FormatException or OverflowException on text that is not an unsigned 64-bit
            // decimal. Example: "1" becomes hex 00000001, reversed 01000000, which is 16777216 and
            // is returned as "0016777216".
            ulong intValue = Convert.ToUInt64(UID_TESSERA);
            // X8 gives at least eight uppercase hex digits, so any value up to four bytes always
            // yields four whole bytes.
            string hexValue = intValue.ToString("X8");
            // Adds one leading zero only when the digit count is odd, for example nine digits
            // become ten, so the string splits into whole bytes.
            hexValue = hexValue.PadLeft(hexValue.Length + hexValue.Length % 2, '0');
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Walks the digit pairs from last to first, so 12345678 becomes 78563412.
            for (int i = hexValue.Length - 2; i >= 0; i = i - 2)
            {
                string byteValue = hexValue.Substring(i, 2);
                sb.Append(byteValue);
            }
            string uidInt = sb.ToString();
            // Parses the reversed digits back as hex; at most sixteen digits come in, so the value
            // fits a ulong.
            ulong val = Convert.ToUInt64(uidInt, 16);
            // Pads to at least ten decimal digits and keeps longer values whole; for example
            // 0x78563412 gives 2018915346.
            return val.ToString("0000000000");
        }


        /// <summary>
        /// Retrieves the document identified by the specified id from the specified
        /// database.
        /// </summary>
        /// <returns>A task that represents the asynchronous operation.</returns>
        [HttpGet("{email}/{password}")]
        public async Task<IActionResult> Get(string email, string password)
        {

            // Credentials arrive as route segments and the repository decides whether they match;
            // any unsuccessful repository response is reported as User not found.
            Risposta RIS = new Risposta();

            var httpResponseMessage = await _couchRepository.GetUtenteByEmailAsync(email, password);
            if (httpResponseMessage.IsSuccess)
            {
                var utente = JsonConvert.DeserializeObject<Utente>(httpResponseMessage.SuccessContentObject);

                RIS.outcome.success = true;
                RIS.outcome.message = "User found";
                RIS.outcome.description = "User found";
                RIS.data = utente;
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
        /// Retrieves the document identified by the specified id from the specified
        /// database.
        /// </summary>
        /// <returns>A task that represents the asynchronous operation.</returns>
        [HttpGet("{id}")]
        public async Task<IActionResult> Get_by_UID(string id)
        {
            string ID = id;
            Risposta RIS = new Risposta();

            // Looks up the id exactly as given, without the GiraUID byte reversal that the create
            // endpoint applies to its id.
            var httpResponseMessage = await _couchRepository.GetUtenteByUIDAsync(ID);
            if (httpResponseMessage.IsSuccess)
            {
                var utente = JsonConvert.DeserializeObject<Utente>(httpResponseMessage.SuccessContentObject);

                RIS.outcome.success = true;
                RIS.outcome.message = "User found";
                RIS.outcome.description = "User found";
                RIS.data = utente;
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

        //add to existing account if is done registration portal
        [HttpGet]
        [Route("{UID}/{walletID}/{CenterId}")]

        public async Task<IActionResult> AddUID_to_Account(string UID, string walletID, string CenterId)
        {
            // Moves card UID into wallet "wallet_"+walletID of center CenterId and transfers the
            // card's credito into the wallet's importo. There are four outcomes: the card is
            // missing, the wallet is missing and gets created, the wallet differs from the card's
            // current one and the credit is merged, or the card is already in that wallet and the
            // request is refused.
            string New_UID = UID;
            Risposta RIS = new Risposta();
            WalletUpdate exsistingWallet = new WalletUpdate();
            DocUtente UT = new DocUtente();

            // A failed wallet read is not an error here; it selects the branch that creates the
            // wallet.
            var resultBalance = await _couchRepository.GetUtenteAsync("wallet_" + walletID, CenterId);

            if (resultBalance.IsSuccess)
            {
                exsistingWallet = JsonConvert.DeserializeObject<WalletUpdate>(resultBalance.SuccessContentObject);
            }

            //find sample uid on Utenti
            var responseFIND = await _couchRepository.GetUtenteAsync(New_UID, CenterId);

            if (responseFIND.IsSuccess)
            {
                UT = JsonConvert.DeserializeObject<DocUtente>(responseFIND.SuccessContentObject);
            }


            // Without the card document there is nothing to move, so this check runs before any
            // write.
            if (!responseFIND.IsSuccess)
            {
                RIS.outcome.success = false;
                RIS.outcome.message = $"{UID} non presente nel DB";
                RIS.outcome.description = $"{UID} non presente nel DB";
                return new OkObjectResult(RIS);
            }
            else if (!resultBalance.IsSuccess && responseFIND.IsSuccess)//crea nuovo wallet, assegna a utente
            {

                // The new wallet starts with one card and takes the card's whole credit; the card
                // is zeroed below, so the credit is moved, not copied.
                Wallet w = new Wallet()
                {
                    Id = "wallet_" + walletID,
                    ntessere_associate = 1,
                    importo = UT.credito,
                    CreatedOn = DateTime.Now,
                    UpdatedOn = DateTime.Now
                };

                //create new wallet
                var responsePost = await _couchRepository.PostWalletAsync(w, CenterId);

                // Nothing has been written yet when the wallet post fails, so returning is enough.
                if (!responsePost.IsSuccess)
                {
                    RIS.outcome.success = false;
                    RIS.outcome.message = "Wallet create failed";
                    RIS.outcome.description = "Wallet create failed";
                    return new OkObjectResult(RIS);
                }

                // update UT
                string prvwId = UT.walletId;
                // The former wallet id is saved before walletId is overwritten, so that the old
                // wallet's card count can be lowered afterwards.
                UT.credito = 0;
                UT.walletId = "wallet_" + walletID;

                var responsePut = await _couchRepository.PutUtenteAsync(UT, CenterId);

                if (responsePut.IsSuccess)
                {
                    //handling of the former Wallet, once the card has left it
                    if (prvwId != "")
                    {
                        //update previous wallet
                        var prvw = await _couchRepository.GetWalletAsync(prvwId, CenterId);

                        // An empty former id skips this step. An unreadable former wallet keeps
                        // its count. The result of writing the decrement is not checked, so the
                        // response reports success in every one of these cases.
                        if (prvw.IsSuccess)
                        {
                            var prvwl = JsonConvert.DeserializeObject<WalletUpdate>(prvw.SuccessContentObject);
                            // Only the card count drops; the old wallet's importo is left
                            // untouched.
                            prvwl.ntessere_associate--;
                            prvwl.UpdatedOn = DateTime.Now;
                            var respone_old_wallet_update = await _couchRepository.PutWalletAsync(prvwl, CenterId);
                        }
                    }

                    RIS.outcome.success = true;
                    RIS.outcome.message = "Wallet Update successfully";
                    RIS.outcome.description = "Wallet Update successfully ";
                    // The reply carries the new wallet's starting amount and its id.
                    Dictionary<string, string> dd = new Dictionary<string, string>();
                    dd.Add("importo", w.importo.ToString());
                    dd.Add("walletId", w.Id);
                    RIS.data = dd;

                    return new OkObjectResult(RIS);
                }
                else
                {
                    //the card keeps its credit, so the new wallet must not hold it too
                    await _couchRepository.DeleteUtenteAsync(w.Id, JsonConvert.DeserializeObject<SavedResult>(responsePost.SuccessContentObject).Rev, CenterId);
                    // The delete above uses the revision returned by the wallet post; its own
                    // outcome is not checked before the failure is reported.
                    RIS.outcome.success = false;
                    RIS.outcome.message = "Update Utente failed";
                    RIS.outcome.description = "Update Utente failed";
                    return new OkObjectResult(RIS);
                }
            }
            else if (resultBalance.IsSuccess && responseFIND.IsSuccess)
            {
                // A card whose walletId already names this wallet is refused below. Otherwise its
                // credit is merged: a wallet importo of 10 and a card credito of 5 give a wallet
                // of 15 and a card of 0.
                if (("wallet_" + walletID) != UT.walletId) //diverso account già associato
                {
                    //update actual wallet
                    exsistingWallet.ntessere_associate += 1;
                    exsistingWallet.importo = exsistingWallet.importo + UT.credito;
                    exsistingWallet.UpdatedOn = DateTime.Now;
                    // The wallet is written before the card, so a failed wallet write leaves both
                    // documents unchanged.
                    var responseUpdate = await _couchRepository.PutWalletAsync(exsistingWallet, CenterId);

                    if (responseUpdate.IsSuccess) //aggiornato wallet
                    {
                        string prvwId = UT.walletId;
                        UT.credito = 0;
                        UT.walletId = "wallet_" + walletID;

                        var responsePut = await _couchRepository.PutUtenteAsync(UT, CenterId);

                        if (responsePut.IsSuccess)
                        {
                            //handling of the former Wallet, once the card has left it
                            if (prvwId != "")
                            {
                                //update previous wallet
                                var prvw = await _couchRepository.GetUtenteAsync(prvwId, CenterId);

                                // Same unchecked decrement of the former wallet as in the create
                                // branch.
                                if (prvw.IsSuccess)
                                {
                                    var prvwl = JsonConvert.DeserializeObject<WalletUpdate>(prvw.SuccessContentObject);
                                    prvwl.ntessere_associate--;
                                    prvwl.UpdatedOn = DateTime.Now;
                                    var respone_old_wallet_update = await _couchRepository.PutWalletAsync(prvwl, CenterId);
                                }
                            }
                            RIS.outcome.success = true;
                            RIS.outcome.message = "Wallet Update successfully";
                            RIS.outcome.description = "Wallet Update successfully ";
                            Dictionary<string, string> dd = new Dictionary<string, string>();
                            // The reply carries the merged amount under the key Importo.
                            dd.Add("Importo", exsistingWallet.importo.ToString());
                            RIS.data = dd;
                            return new OkObjectResult(RIS);
                        }
                        else
                        {
                            //the card keeps its credit: the wallet goes back as it was read
                            var prima = JsonConvert.DeserializeObject<WalletUpdate>(resultBalance.SuccessContentObject);
                            // Restores the wallet as first read, but with the revision produced by
                            // the merge write, so the restore addresses the document's current
                            // revision.
                            prima.Rev = JsonConvert.DeserializeObject<SavedResult>(responseUpdate.SuccessContentObject).Rev;
                            await _couchRepository.PutWalletAsync(prima, CenterId);
                            RIS.outcome.success = false;
                            RIS.outcome.message = "Update Utente failed";
                            RIS.outcome.description = "Update Utente failed";
                            return new OkObjectResult(RIS);
                        }

                    }
                    else
                    {
                        // The wallet write failed before the card was touched, so no rollback is
                        // needed.
                        RIS.outcome.success = false;
                        RIS.outcome.message = "Error update Wallet ";
                        RIS.outcome.description = "WalletID : " + walletID;
                        return new OkObjectResult(RIS);
                    }
                }
                else  //account già associato! non fare nulla
                {
                    // Reported as a failure even though the card already sits in the requested
                    // wallet.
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




        /// <summary>
        /// Adds a document to the specified database.
        /// </summary>
        /// <returns>
        /// A task that represents the asynchronous operation that yields a
        /// <see cref="IActionResult"/> with the result of the request. If successful,
        /// status code 201 (Created) is returned with the saved result.
        /// </returns>
        [HttpPost("{id}/{CenterId}")]
        public async Task<IActionResult> PostAsync(string id, string CenterId)
        {
            // The route id is byte-reversed by GiraUID and the result becomes the document _id; a
            // non-numeric id throws before any repository call.
            string s = GiraUID(id);

            // Only _id and EnrolledOn are set; every other field keeps its default.
            Utente UT = new Utente();
            UT._id = s;
            UT.EnrolledOn = DateTime.Now;

            var httpResponseMessage = await _couchRepository.PostUtenteAsync(UT, CenterId);

            // Answers 201 with the saved result and the literal location Success, or 422 with the
            // repository's failure reason.
            if (httpResponseMessage.IsSuccess)
            {
                var result = JsonConvert.DeserializeObject<SavedResult>(httpResponseMessage.SuccessContentObject);
                return new CreatedResult("Success", result);
            }

            return new UnprocessableEntityObjectResult(httpResponseMessage.FailedReason);
        }


        /// <summary>
        /// Aggiorna i dati anagrafici dell'utente
        /// </summary>
        /// <param name="UT"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> PostAsync([Microsoft.AspNetCore.Mvc.FromBody] Utente UT)
        {
            // Calls the repository overload that takes no center id; both outcomes answer 200 with
            // the flag in outcome.success.
            Risposta RIS = new Risposta();

            var httpResponseMessage = await _couchRepository.PostUtenteAsync(UT);

            if (httpResponseMessage.IsSuccess)
            {
                RIS.outcome.success = true;
                RIS.outcome.message = "Update anagraphics data OK!";
                RIS.outcome.description = "";
                return new OkObjectResult(RIS);
            }
            else
            {
                RIS.outcome.success = false;
                RIS.outcome.message = "Update anagraphics PROBLEM!";
                RIS.outcome.description = "";
                return new OkObjectResult(RIS);
            }
        }


        /// <summary>
        /// Aggiunge una tessera associate
        /// </summary>
        /// <returns></returns>
        [HttpPost("{UID_Master}/{UID_Slave}/{impianto}")]
        public async Task<IActionResult> AddAssociatedCardAsync(string UID_Master, string UID_Slave, string impianto)
        {
            Risposta RIS = new Risposta();

            // The link between master and slave card within impianto is made entirely by the
            // repository; the controller only turns IsSuccess into the Risposta flag.
            var httpResponseMessage = await _couchRepository.AddAssociatedCardAsync(UID_Master, UID_Slave, impianto);

            if (httpResponseMessage.IsSuccess)
            {
                RIS.outcome.success = true;
                RIS.outcome.message = "Add Associated Card OK!";
                RIS.outcome.description = "";
                return new OkObjectResult(RIS);
            }
            else
            {
                RIS.outcome.success = false;
                RIS.outcome.message = "Add Associated Card Error!";
                RIS.outcome.description = "";
                return new OkObjectResult(RIS);
            }
        }

        /// <summary>
        /// Rimuove una tessera associata
        /// </summary>
        /// <returns></returns>
        [HttpDelete("{UID_Master}/{UID_Slave}/{impianto}")]
        public async Task<IActionResult> DeleteAssociatedCardAsync(string UID_Master, string UID_Slave, string impianto)
        {
            Risposta RIS = new Risposta();

            // Same route template as the add endpoint, told apart only by the DELETE verb; the
            // repository performs the unlink.
            var httpResponseMessage = await _couchRepository.DeleteAssociatedCardAsync(UID_Master, UID_Slave, impianto);

            if (httpResponseMessage.IsSuccess)
            {
                RIS.outcome.success = true;
                RIS.outcome.message = "Delete Associated Card OK!";
                RIS.outcome.description = "";
                return new OkObjectResult(RIS);
            }
            else
            {
                RIS.outcome.success = false;
                RIS.outcome.message = "Delete Associated Card Error!";
                RIS.outcome.description = "";
                return new OkObjectResult(RIS);
            }
        }

    }
}
