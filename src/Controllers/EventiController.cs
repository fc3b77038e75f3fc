/*
 * Runs a hosted card payment from start to finish. NexiPaymentsController lets the app start a
 * payment through IPaymentService and poll its state, and NexiPagesController serves the browser
 * pages and the server-to-server notification. Orders are looked up by codTrans in
 * IPaymentOrderStore. StartPage reads the order to build a signed form that posts itself to the
 * gateway's dispatcher URL. The gateway later sends the browser to result or cancel and posts the
 * outcome to notify, which checks amount, currency and MAC before storing PAID or KO, the status
 * that GetStatus reports.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using MelveFen.Repository;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using MelveFen.Models.Risposta;

using System.Dynamic;
using Microsoft.AspNetCore.Authorization;
using MelveFen.Couch;
using Newtonsoft.Json;
using MelveFen.Services;
using Newtonsoft.Json.Linq;
using MelveFen.Controllers;

namespace MelveFen.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class EventiController : ControllerBase
    {
        private readonly ILogger<UtenteController> _logger;
        private readonly ICouchUtenteRepository _couchRepository;

        public EventiController(
            ILogger<UtenteController> logger, ICouchUtenteRepository couchRepository)
        {
            _logger = logger;
            this._couchRepository = couchRepository;
        }
    }
    [ApiController]
    public sealed class NexiPagesController : ControllerBase
    {
        /// <summary>
        /// Orders are keyed by codTrans. The store supplies AmountCents, Divisa and Status, and
        /// takes status updates from Notify.
        /// </summary>
        private readonly MelveFen.Services.Nexi.IPaymentOrderStore _store;
        private readonly MelveFen.Models.Nexi.Configuration _conf;
        private readonly ILogger<NexiPagesController> _logger;

        public NexiPagesController(
            MelveFen.Services.Nexi.IPaymentOrderStore store,
            Microsoft.Extensions.Options.IOptions<MelveFen.Models.Nexi.Configuration> conf,
            ILogger<NexiPagesController> logger)
        {
            _store = store;
            // StartPage needs Alias, MacKey, DispatcherUrl and PublicBaseUrl, while Notify needs
            // only MacKey.
            _conf = conf.Value;
            _logger = logger;
        }

        /// <summary>
        /// Landing page: builds an autopost form (GET->POST) to Nexi DispatcherServlet.
        /// </summary>
        [HttpGet("/payments/nexi/start-page")]
        public async Task<IActionResult> StartPage([FromQuery] string codTrans, CancellationToken ct)
        {
            // A blank code is rejected with 400 before any store lookup is attempted.
            if (string.IsNullOrWhiteSpace(codTrans)) return BadRequest("Missing codTrans");

            var order = await _store.GetAsync(codTrans, ct);
            if (order is null) return NotFound("Unknown codTrans");

            // All four settings are needed to build and sign the form. A gap is a server setup
            // error, so it returns 500, not 400. It is checked after the lookup, so an unknown
            // codTrans still gets 404.
            if (string.IsNullOrWhiteSpace(_conf.Alias) ||
                string.IsNullOrWhiteSpace(_conf.MacKey) ||
                string.IsNullOrWhiteSpace(_conf.DispatcherUrl) ||
                string.IsNullOrWhiteSpace(_conf.PublicBaseUrl))
            {
                return StatusCode(500, "Nexi configuration missing (Alias/MacKey/DispatcherUrl/PublicBaseUrl)");
            }

            var alias = _conf.Alias;
            // The amount is an integer number of cents, so 12.50 is 1250. This same value is
            // signed here, posted in the form and compared as text in Notify.
            var importo = order.AmountCents;
            var divisa = order.Divisa;

            // TrimEnd stops a double slash when PublicBaseUrl ends in '/'. Uri.EscapeDataString
            // keeps characters such as '&' or a space in codTrans from breaking the query string.
            var url = $"{_conf.PublicBaseUrl.TrimEnd('/')}/payments/nexi/result?codTrans={Uri.EscapeDataString(codTrans)}";
            var urlBack = $"{_conf.PublicBaseUrl.TrimEnd('/')}/payments/nexi/cancel?codTrans={Uri.EscapeDataString(codTrans)}";
            // This URL has no query string because Notify reads codTrans from the posted form
            // body.
            var urlPost = $"{_conf.PublicBaseUrl.TrimEnd('/')}/payments/nexi/notify";

            // The MAC ties codTrans, divisa and importo to MacKey, so the form must carry exactly
            // these values for the signature to match them.
            var mac = MelveFen.Services.Nexi.NexiMac.ComputeStartMac(codTrans, divisa, importo, _conf.MacKey);

            // Autopost form so user doesn't need to click
            var html = BuildAutoPostHtml(
                dispatcherUrl: _conf.DispatcherUrl,
                alias: alias,
                codTrans: codTrans,
                importo: importo,
                divisa: divisa,
                url: url,
                urlBack: urlBack,
                urlPost: urlPost,
                mac: mac);

            return Content(html, "text/html; charset=utf-8", Encoding.UTF8);
        }

        /// <summary>
        /// Final HTML pages Nexi can redirect to after payment.
        /// They show a message telling the user to return to the app.
        /// </summary>
        [HttpGet("/payments/nexi/result")]
        public IActionResult Result([FromQuery] string codTrans)
        {
            // This page reads no order state and shows the same text whatever happened. The real
            // outcome is set by Notify and read by the app through GetStatus.
            var html = SimplePage(
                title: "Pagamento completato",
                message: "Puoi tornare all’app e chiudere questa pagina.",
                codTrans: codTrans);

            return Content(html, "text/html; charset=utf-8", Encoding.UTF8);
        }

        [HttpGet("/payments/nexi/cancel")]
        public IActionResult Cancel([FromQuery] string codTrans)
        {
            var html = SimplePage(
                title: "Pagamento annullato",
                message: "Puoi tornare all’app e chiudere questa pagina.",
                codTrans: codTrans);

            return Content(html, "text/html; charset=utf-8", Encoding.UTF8);
        }

        // Notify (POST, urlpost=...)
        [HttpPost("/payments/nexi/notify")]
        public async Task<IActionResult> Notify(CancellationToken ct)
        {
            _logger.LogInformation("Sono nella NOTIFY");

            // ReadFormAsync needs a form-encoded body and throws for other content types instead
            // of returning an empty form.
            var form = await Request.ReadFormAsync(ct);

            // A missing field becomes an empty string through StringValues.ToString, so the checks
            // below compare blanks, not nulls.
            string codTrans = form["codTrans"].ToString();
            string esito = form["esito"].ToString();
            string importo = form["importo"].ToString();
            string divisa = form["divisa"].ToString();
            string data = form["data"].ToString();
            string orario = form["orario"].ToString();
            string codAut = form["codAut"].ToString();
            string macRx = form["mac"].ToString();

            if (string.IsNullOrWhiteSpace(codTrans))
                return BadRequest("Missing codTrans");

            var order = await _store.GetAsync(codTrans, ct);
            if (order is null)
                return NotFound();

            // sanity checks
            if (!string.Equals(importo, order.AmountCents.ToString(), StringComparison.Ordinal))
                return BadRequest("Importo mismatch");

            if (!string.Equals(divisa, order.Divisa, StringComparison.Ordinal))
                return BadRequest("Divisa mismatch");

            // Esito, data, orario and codAut come only from the form. The recomputed MAC is the
            // only thing that ties them to the MacKey holder, so every field must be passed in
            // this order.
            var mac = MelveFen.Services.Nexi.NexiMac.ComputeOutcomeMac(
                codTrans, esito, divisa, importo, data, orario, codAut, _conf.MacKey.Trim());

            // The comparison runs in constant time, so the response time does not depend on how
            // many leading characters match.
            if (!MelveFen.Services.Nexi.NexiMac.ConstantTimeEquals(macRx, mac))
            {
                _logger.LogWarning("Nexi notify MAC mismatch for {CodTrans}", codTrans);
                return BadRequest("Invalid MAC");
            }

            // Any esito other than exactly "OK", including an empty or lowercase value, is stored
            // as KO. A repeated notification calls UpdateStatusAsync again with the same status.
            var newStatus = esito == "OK" ? "PAID" : "KO";
            await _store.UpdateStatusAsync(codTrans, newStatus, ct);

            _logger.LogInformation("Nexi notify OK for {CodTrans} => {Status}", codTrans, newStatus);

            // An empty 200 acknowledges the notification, and the failed checks above return 400
            // or 404 instead.
            return Ok();
        }

        private static string BuildAutoPostHtml(
        string dispatcherUrl,
        string alias,
        string codTrans,
        int importo,
        string divisa,
        string url,
        string urlBack,
        string urlPost,
        string mac)
        {
            // Every string is HTML-encoded before it goes into an attribute value. Importo is an
            // int and needs no encoding.
            string H(string s) => WebUtility.HtmlEncode(s);

            // This is the page's only form, so document.forms[0] targets it. The noscript button
            // lets a browser without scripting submit it by hand.
            return $@"
            <!doctype html>
            <html lang=""it"">
            <head>
              <meta charset=""utf-8"" />
              <meta name=""viewport"" content=""width=device-width, initial-scale=1"" />
              <title>Redirect Nexi…</title>
            </head>
            <body style=""font-family: system-ui, -apple-system, Segoe UI, Roboto, Arial; margin: 24px;"">
              <p>Redirect a Nexi…</p>

              <form method=""POST"" action=""{H(dispatcherUrl)}"">
                <input type=""hidden"" name=""alias"" value=""{H(alias)}"" />
                <input type=""hidden"" name=""codTrans"" value=""{H(codTrans)}"" />
                <input type=""hidden"" name=""importo"" value=""{importo}"" />
                <input type=""hidden"" name=""divisa"" value=""{H(divisa)}"" />
                <input type=""hidden"" name=""url"" value=""{H(url)}"" />
                <input type=""hidden"" name=""url_back"" value=""{H(urlBack)}"" />
                <input type=""hidden"" name=""urlpost"" value=""{H(urlPost)}"" />
                <input type=""hidden"" name=""mac"" value=""{H(mac)}"" />
                <noscript>
                  <button type=""submit"">Continua</button>
                </noscript>
              </form>

              <script>
                document.forms[0].submit();
              </script>
            </body>
            </html>";
        }

        private static string SimplePage(string title, string message, string codTrans)
        {
            // Title, message and codTrans are all encoded, since codTrans comes straight from the
            // query string of result or cancel.
            string H(string s) => WebUtility.HtmlEncode(s);

            return $@"<!doctype html><html lang=""it""><head>" +
                $@"  <meta charset=""utf-8"" />" +
                $@"  <meta name=""viewport"" content=""width=device-width, initial-scale=1"" />" +
                $@"  <title>{H(title)}</title></head><body style=""font-family: system-ui, -apple-system, Segoe UI, Roboto, Arial; margin: 24px;"">" +
                $@"  <h2>{H(title)}</h2>" +
                $@"  <p>{H(message)}</p>" +
                $@"  <p style=""color:#666; font-size: 12px;"">codTrans: {H(codTrans)}</p>" +
                $@"</body></html>";
        }
    }
    [ApiController]
    [Route("api/payments/nexi")]
    public sealed class NexiPaymentsController : ControllerBase
    {
        private readonly MelveFen.Services.Nexi.IPaymentService _payments;
        private readonly MelveFen.Services.Nexi.IPaymentOrderStore _store;

        public NexiPaymentsController(
            MelveFen.Services.Nexi.IPaymentService payments,
            MelveFen.Services.Nexi.IPaymentOrderStore store)
        {
            _payments = payments;
            _store = store;
        }

        /// <summary>
        /// Start Base Code Nexi payment.
        /// </summary>
        [HttpPost("start")]
        [ProducesResponseType(typeof(MelveFen.Models.Nexi.CreateCodiceBaseStartResponse), 200)]
        public async Task<ActionResult<MelveFen.Models.Nexi.CreateCodiceBaseStartResponse>> Start(
            [FromBody] MelveFen.Models.Nexi.CreateCodiceBaseStartRequest request,
            CancellationToken ct)
        {
            // The request goes to IPaymentService without any check here, and its response is
            // returned with status 200.
            var res = await _payments.StartCodiceBaseAsync(request, ct);
            return Ok(res);
        }

        /// <summary>
        /// Polling endpoint: checks current status in the order store.
        /// </summary>
        [HttpGet("status/{codTrans}")]
        [ProducesResponseType(typeof(MelveFen.Models.Nexi.PaymentStatusResponse), 200)]
        public async Task<ActionResult<MelveFen.Models.Nexi.PaymentStatusResponse>> GetStatus([FromRoute] string codTrans, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(codTrans)) return BadRequest("codTrans is required");

            var order = await _store.GetAsync(codTrans, ct);
            // An unknown code still returns 200, with success false and the message "Unknown
            // codTrans", so a polling client needs no 404 handling.
            if (order is null) return Ok(new MelveFen.Models.Nexi.PaymentStatusResponse(codTrans, false, "Unknown codTrans"));

            // The status is compared case-insensitively. PAID maps to success with message OK, and
            // KO maps to failure. Any other value, such as one Notify has not yet changed, becomes
            // the message with success false.
            if (string.Equals(order.Status, "PAID", StringComparison.OrdinalIgnoreCase))
                return Ok(new MelveFen.Models.Nexi.PaymentStatusResponse(codTrans, true, "OK"));

            if (string.Equals(order.Status, "KO", StringComparison.OrdinalIgnoreCase))
                return Ok(new MelveFen.Models.Nexi.PaymentStatusResponse(codTrans, false, "KO"));

            return Ok(new MelveFen.Models.Nexi.PaymentStatusResponse(codTrans, false, order.Status));
        }
    }
}
