using System;
using System.Net.Http;
using System.Threading.Tasks;
using MelveFen.Models.Risposta;
using MelveFen.Couch;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using MelveFen.Http;
using MelveFen.Repository;
using MelveFen.Models.Nuvola;

namespace MelveFen.Controllers
{
    /// <summary>
    ///  Endpoint per la gestione della nuvola FTF
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("[controller]")]
    public class NuvolaFTFController : Controller
    {
        /// <summary> Oggetto ILogger injected dal costruttore </summary>
        private readonly ILogger<UtenteController> _logger;
        /// <summary> Oggetto ICouchEventiRepository injected dal costruttore </summary>
        private readonly ICouchEventiRepository _couchRepository;
        /// <summary> Oggetto IJWTManagerRepository injected dal costrutto </summary>
        private readonly IJWTManagerRepository _jWTManager;
        /// <summary>
        /// Costruttore
        /// </summary>
        /// <param name="logger">Log object</param>
        /// <param name="couchRepository">CouchRepository</param>
        /// <param name="jWTManager">JWTManager</param>
        public NuvolaFTFController(ILogger<UtenteController> logger, ICouchEventiRepository couchRepository, IJWTManagerRepository jWTManager)
        {
            _logger = logger;
            _couchRepository = couchRepository;
            _jWTManager = jWTManager;
        }
        
        /// <summary>
        ///  Endpoint per recuperare un documento Cloud nel database di CouchDb
        /// </summary>
        /// <param name="CenterId">ID della nuvola da leggere (stesso Id del CDC di appartenenza)</param>
        /// <response code="200">OK, ma il risultato in outcome potrebbe dare KO.</response>                       
        [HttpGet("{CenterId}")]
        public async Task<IActionResult> Get(string CenterId)
        {
            Risposta RIS = new Risposta();
            
            HttpClientResponse result;
            result = await _couchRepository.GetNuvolaFTFAsync(CenterId);
            // Every failure from the repository is reported as not found, with HTTP 200. Callers
            // must check outcome.success.
            if (result.IsSuccess)
            {
                var Nu = JsonConvert.DeserializeObject<Nuvola>(result.SuccessContentObject);
                RIS.outcome.success = true;
                RIS.outcome.message = "Cloud found";
                RIS.outcome.description = "Cloud found";
                // The deserialized document is returned as data only on success. On failure, data
                // is left unset.
                RIS.data = Nu;
                return Ok(RIS);
            }
            else
            {
                RIS.outcome.success = false;
                RIS.outcome.message = "Cloud document non found";
                RIS.outcome.description = "Cloud document non found";
                return Ok(RIS);
            }
        }

        /// <summary>
        ///  Endpoint per effettuare la ricarica
        /// </summary>
        /// <param name="CenterId">ID del documento di tipo Cloud</param>
        /// <param name="valore_ricarica">Valore della ricarica da aggiungere</param>        
        /// <response code="200">OK, ma il risultato in outcome potrebbe dare KO.</response>           
        [HttpPut("{CenterId}/{valore_ricarica}")]
        public async Task<IActionResult> PutAsync(string CenterId, int valore_ricarica)
        {
            Risposta RIS = new Risposta();

            HttpClientResponse result;
            // The update is built from the document read here. A read failure returns before any
            // write is attempted.
            result = await _couchRepository.GetNuvolaFTFAsync(CenterId);
            if (result.IsSuccess)
            {
                // aggiorniamo il documento

                Nuvola exsistingNuvola = JsonConvert.DeserializeObject<Nuvola>(result.SuccessContentObject);
                // valore_ricarica is added to the stored importo with no range check, so a
                // negative value lowers the balance. For example, importo 50 and valore_ricarica
                // 20 give importo 70.
                exsistingNuvola.importo = exsistingNuvola.importo + valore_ricarica;
                // ricarica takes the new total, not the amount just added. In the example above it
                // becomes 70, not 20.
                exsistingNuvola.ricarica = exsistingNuvola.importo;
                // Uses local server time. In a custom format, '/' is replaced by the current
                // culture's date separator, so the stored text can vary between hosts.
                exsistingNuvola.data_caricamento = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                result = await _couchRepository.PutNuvolaAsync(CenterId, exsistingNuvola);
                if (result.IsSuccess)
                {
                    var R = JsonConvert.DeserializeObject<SavedResult>(result.SuccessContentObject);
                    RIS.outcome.success = true;
                    RIS.outcome.message = "Recharge OK";
                    RIS.outcome.description = "Recharge OK";
                    RIS.data = exsistingNuvola;
                    return Ok(RIS);
                }
                else
                {
                    // On a failed write, the modified document is not returned, and
                    // outcome.success is false even though the read succeeded.
                    RIS.outcome.success = false;
                    RIS.outcome.message = "Cloud Update Fail";
                    RIS.outcome.description = "Cloud Update Fail";
                    return Ok(RIS);
                }
            }
            else
            {
                RIS.outcome.success = false;
                RIS.outcome.message = "Cloud Read Doc Fail";
                RIS.outcome.description = "Cloud Read Doc Fail";
                return Ok(RIS);
            }
        }            
    }
}
