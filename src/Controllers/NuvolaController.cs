/*
 * Reads and recharges a center's cloud credit document through ICouchEventiRepository, and the
 * controller-level attribute requires authorization for every action. Each action wraps its answer
 * in a Risposta whose outcome holds success, message and description. Every result is returned as
 * HTTP 200, even when the repository call fails, so callers must check outcome.success. The
 * recharge action reads the current document and first saves a recharge record. It rewrites the
 * balance only if that record was saved.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using MelveFen.Repository;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using MelveFen.Http;
using MelveFen.Models.Risposta;
using Newtonsoft.Json;
using System.Dynamic;
using Microsoft.AspNetCore.Authorization;
using MelveFen.Couch;
using MelveFen.Models.Nuvola;
using MelveFen.Models.Ricarica;

namespace MelveFen.Controllers
{
    [Authorize]
    [ApiController]
    [Route("[controller]")]
    public class NuvolaController : Controller
    {
        private readonly ILogger<UtenteController> _logger;
        private readonly ICouchEventiRepository _couchRepository;
        private readonly IJWTManagerRepository _jWTManager;

        public NuvolaController(
            ILogger<UtenteController> logger, ICouchEventiRepository couchRepository, IJWTManagerRepository jWTManager)
        {
            _logger = logger;
            this._couchRepository = couchRepository;
            this._jWTManager = jWTManager;
        }


        [HttpGet("{CenterId}")]
        public async Task<IActionResult> Get(string CenterId)
        {
            Risposta RIS = new Risposta();

            // Any unsuccessful repository result is reported as "document not found", whatever its
            // cause.
            HttpClientResponse CnL = await _couchRepository.GetNuvolaAsync(CenterId);

            if (CnL.IsSuccess)
            {
                var myDeserializedClass = JsonConvert.DeserializeObject<Nuvola>(CnL.SuccessContentObject);

                RIS.outcome.success = true;
                RIS.outcome.message = "Cloud found";
                RIS.outcome.description = "Cloud found";
                RIS.data = myDeserializedClass;

                return new OkObjectResult(RIS);

            }
            else
            {
                RIS.outcome.success = false;
                RIS.outcome.message = "Cloud document non found";
                RIS.outcome.description = "Cloud document non found";

                return new OkObjectResult(RIS);
            }
        }

        /// <summary>
        /// Verifica se Centro ha un valore importo maggiore di Amount in Nuvola 
        /// </summary>
        /// <param name="NomeCentro"></param>
        /// <param name="Amount"></param>
        [HttpGet("{NomeCentro}/{Amount}")]
        public async Task<IActionResult> Get(string NomeCentro, int Amount)
        {
            // Amount is bound as an int. A non-numeric segment fails model binding, which
            // ApiController turns into a 400 before this body runs.
            Risposta RIS = new Risposta();

            HttpClientResponse CnL = await _couchRepository.CheckNuvolaRicaricaAsync(NomeCentro, Amount);

            if (CnL.IsSuccess)
            {

                var myDeserializedClass = JsonConvert.DeserializeObject(CnL.SuccessContentObject);

                // The available credit is read from the importo field of the JSON the repository
                // returned.
                int Credito = (int)myDeserializedClass["importo"];

                // The test is strictly greater, so credit equal to Amount counts as insufficient.
                // For Amount 500, a credit of 500 fails and 501 passes.
                if (Credito > Amount)
                {

                    RIS.outcome.success = true;
                    RIS.outcome.message = "Credito Nuvola ok";
                    RIS.outcome.description = "Credito Nuvola ok";
                    RIS.data = "";
                    
                    

                    return new OkObjectResult(RIS);
                }
                else
                {
                    RIS.outcome.success = false;
                    RIS.outcome.message = "Credito Nuvola insufficente";
                    RIS.outcome.description = "Credito Nuvola insufficente";
                    RIS.data = "";
                    return new OkObjectResult(RIS);
                }
            }
            else
            {
                RIS.outcome.success = false;
                RIS.outcome.message = "Cloud document non found";
                RIS.outcome.description = "Cloud document non found";

                return new OkObjectResult(RIS);
            }
        }



        /// <summary>
        /// Il valore_ricarica viene sommato all'importo della Nuvola
        /// </summary>
        /// <param name="CenterId"></param> 
        /// <param name="valore_ricarica"></param>
        [HttpPut("{CenterId}/{valore_ricarica}")]
        public async Task<IActionResult> PutAsync(string CenterId, int valore_ricarica)
        {
            // Importo_pre keeps the balance from before the top-up so the recharge record can
            // store it.
            int Importo_pre = 0;

            Risposta RIS = new Risposta();

            HttpClientResponse CnL = await _couchRepository.GetNuvolaAsync(CenterId);

            if (CnL.IsSuccess)
            {

                Nuvola exsistingNuvola = JsonConvert.DeserializeObject<Nuvola>(CnL.SuccessContentObject);

                Importo_pre = exsistingNuvola.importo;


                // The new balance is the old one plus valore_ricarica, so 300 plus 200 gives 500.
                // Ricarica is then set to that new total, not to the amount added.
                exsistingNuvola.importo = exsistingNuvola.importo + valore_ricarica;
                exsistingNuvola.ricarica = exsistingNuvola.importo;
                // This uses server local time. The '/' in the format is replaced by the current
                // culture's date separator.
                exsistingNuvola.data_caricamento = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                

                // CREAZIONE del documento di ricarica

                RicaricaNuvola newr_ric = new RicaricaNuvola();
                newr_ric.id_rfid = "API";
                newr_ric.importo = valore_ricarica;
                newr_ric.credito_nuvola_precedente = Importo_pre;
                // CnL is reused for both writes. After this line it holds the recharge-record
                // result, and then the balance update result if that update runs.
                CnL = await _couchRepository.PostRicaricaNuvolaAsync(CenterId, newr_ric);

                // AGGIORNAMENTO NUVOLA, solo se il documento di ricarica è stato salvato
                if (CnL.IsSuccess) CnL = await _couchRepository.PutNuvolaAsync(CenterId, exsistingNuvola);

                // If the recharge record was saved but the balance update failed, the record is
                // left in place and the response says "Cloud Update Fail".
                if (CnL.IsSuccess)
                {
                    var myDeserializedClass = JsonConvert.DeserializeObject<SavedResult>(CnL.SuccessContentObject);
                    
                    RIS.outcome.success = true;
                    RIS.outcome.message = "Recharge OK";
                    RIS.outcome.description = "Recharge OK"; 
                    // The response returns the locally updated document, not the body returned by
                    // the repository.
                    RIS.data = exsistingNuvola;
                    
                    return new OkObjectResult(RIS);
                }
                else
                {
                    RIS.outcome.success = false;
                    RIS.outcome.message = "Cloud Update Fail";
                    RIS.outcome.description = "Cloud Update Fail"; 

                    return new OkObjectResult(RIS);
                }
            }

            else
            {
                RIS.outcome.success = false;
                RIS.outcome.message = "Cloud Read Doc Fail";
                RIS.outcome.description = "Cloud Read Doc Fail";

                return new OkObjectResult(RIS);
            }

        }
    }
}
