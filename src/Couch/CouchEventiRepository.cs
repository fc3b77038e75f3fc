/*
 * Reads and writes documents in CouchDB event databases over HTTP, with one database per centre
 * chosen from the CouchDB:DbEventi configuration map of centre id to database name. Each public
 * method gets a fresh authenticated client from DbHttpClient. It then finds the database name,
 * either directly by centre id or by reverse lookup on a centre name with "_eventi" appended, and
 * stores it in _couchDbName. Next it sends a single GET, PUT or POST relative to the configured
 * server URL. Every method wraps the outcome in an HttpClientResponse: the raw body string on a
 * success status, or the reason phrase otherwise.
 */
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using MelveFen.Http;
using MelveFen.Models.Ricarica;
using MelveFen.Models.Nuvola;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;

namespace MelveFen.Couch
{
    public class CouchEventiRepository : ICouchEventiRepository
    {
        /// <summary>
        /// Server base address from CouchDB:URL; every request path built below is relative to it.
        /// </summary>
        private readonly string _couchDbUrl;
        /// <summary>
        /// Each public method overwrites this just before its request and reads it back only within
        /// that same call.
        /// </summary>
        private string _couchDbName;
        /// <summary>
        /// Keys are centre ids and values are database names; indexing with a key that is not
        /// present throws KeyNotFoundException.
        /// </summary>
        private Dictionary<string, string> _couchDbNames;
        /// <summary>
        /// Raw credential string that DbHttpClient encodes into a Basic Authorization header.
        /// </summary>
        private readonly string _couchDbUser; 
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
        private readonly System.Net.Http.IHttpClientFactory _clientFactory;

          /// <summary>
          /// All CouchDB settings are copied into fields once here, so this instance does not see
          /// configuration changes made afterwards.
          /// </summary>
          public CouchEventiRepository(
            Microsoft.Extensions.Configuration.IConfiguration
            configuration, System.Net.Http.IHttpClientFactory clientFactory
            ) {
                _configuration = configuration;
                _clientFactory = clientFactory;

          _couchDbUrl = _configuration["CouchDB:URL"];
            // If the DbEventi section is absent, Get returns null and every later lookup on the
            // map fails.
            _couchDbNames = _configuration.GetSection("CouchDB:DbEventi").Get<Dictionary<string,string>>();
            _couchDbUser = _configuration["CouchDB:User"];
          }

             /// <summary>
             /// Fetches the document with id RICARICA from the database mapped to CenterId; for
             /// example, a CenterId of "A" mapped to "a_eventi" sends GET a_eventi/RICARICA.
             /// </summary>
             public async Task <HttpClientResponse> GetNuvolaAsync(string CenterId) 
             {
               HttpClientResponse response = new HttpClientResponse();
               var httpClient = DbHttpClient();
               _couchDbName = _couchDbNames[CenterId];

               var httpResponse = await httpClient.GetAsync(_couchDbName + "/RICARICA");
               
              // A failing status is not thrown: only the reason phrase is kept, and the response
              // body is left unread.
              if (httpResponse.IsSuccessStatusCode)
              {
                  response.IsSuccess = true;
                  response.SuccessContentObject = await httpResponse.Content.ReadAsStringAsync();
              }
              else   
              {
                  response.IsSuccess = false;
                  response.FailedReason = httpResponse.ReasonPhrase;
              }
             
             return response;
             }
             /// <summary>
             /// Finds the database by centre name rather than id and performs the same GET of
             /// RICARICA as GetNuvolaByNomeCentroAsync.
             /// </summary>
             public async Task <HttpClientResponse> CheckNuvolaRicaricaAsync(string NomeCentro, int Amount)
             {
            HttpClientResponse response = new HttpClientResponse();
            var httpClient = DbHttpClient();
             string CouchDbId ="";
             // Database names are matched as the centre name plus "_eventi", so "Roma" looks for
             // the configured value "Roma_eventi".
             NomeCentro += "_eventi";
            // Scans every entry without stopping early, so if several keys share the value, the
            // last one enumerated wins.
            foreach (var node in _couchDbNames)
            {
              if(NomeCentro == node.Value)
              {
                CouchDbId = node.Key;
              }
            }
             // With no match the key is still the initial value, and this indexer throws
             // KeyNotFoundException unless such a key is configured.
             _couchDbName = _couchDbNames[CouchDbId];
                        
            var httpResponse = await httpClient.GetAsync(_couchDbName + "/RICARICA");
                         
            if (httpResponse.IsSuccessStatusCode)
            {
                response.IsSuccess = true;
                response.SuccessContentObject = await httpResponse.Content.ReadAsStringAsync();
            }
            else   
            {
                response.IsSuccess = false;
                response.FailedReason = httpResponse.ReasonPhrase;
            }
             
             return response;
             }

             /// <summary>
             /// Finds the database by centre name as above and returns the raw RICARICA document
             /// text.
             /// </summary>
             public async Task <HttpClientResponse> GetNuvolaByNomeCentroAsync(string NomeCentro)
             {
                 HttpClientResponse response = new HttpClientResponse();
            var httpClient = DbHttpClient();
             string CouchDbId ="";
             NomeCentro += "_eventi";
             foreach (var node in _couchDbNames)
            {
              if(NomeCentro == node.Value)
              {
                CouchDbId = node.Key;
              }
            }
             _couchDbName = _couchDbNames[CouchDbId];
             
            var httpResponse = await httpClient.GetAsync(_couchDbName + "/RICARICA");
                         
            if (httpResponse.IsSuccessStatusCode)
            {
                response.IsSuccess = true;
                response.SuccessContentObject = await httpResponse.Content.ReadAsStringAsync();
            }
            else   
            {
                response.IsSuccess = false;
                response.FailedReason = httpResponse.ReasonPhrase;
            }
             
             return response;
             }
              /// <summary>
              /// Same flow as GetNuvolaAsync, but it reads the document with id RICARICA_FTF.
              /// </summary>
              public async Task <HttpClientResponse> GetNuvolaFTFAsync(string CenterId) 
             {
               HttpClientResponse response = new HttpClientResponse();
               var httpClient = DbHttpClient();
               _couchDbName = _couchDbNames[CenterId];

               var httpResponse = await httpClient.GetAsync(_couchDbName + "/RICARICA_FTF");
               
              if (httpResponse.IsSuccessStatusCode)
              {
                  response.IsSuccess = true;
                  response.SuccessContentObject = await httpResponse.Content.ReadAsStringAsync();
              }
              else   
              {
                  response.IsSuccess = false;
                  response.FailedReason = httpResponse.ReasonPhrase;
              }
             
             return response;
             }

              /// <summary>
              /// Overwrites document NU.Id in the centre's database; CouchDB rejects the PUT with a
              /// conflict status unless NU.Rev is the document's current revision.
              /// </summary>
              public async Task <HttpClientResponse> PutNuvolaAsync(string CenterId, Models.Nuvola.Nuvola NU) 
              {
                  HttpClientResponse response = new HttpClientResponse();
                  var httpClient = DbHttpClient();
                  _couchDbName = _couchDbNames[CenterId];
                  // Only these three fields form the body, and CouchDB replaces the whole
                  // document, so any other stored fields are dropped; the id and revision travel
                  // in the URL instead.
                  var NUPut = new {
                     importo= NU.importo,
                     ricarica = NU.ricarica,
                     data_caricamento = NU.data_caricamento
                 };
                  

                  var encodedRequest = JsonConvert.SerializeObject(NUPut);
                  var httpContent = new StringContent(encodedRequest, Encoding.UTF8, "application/json");
                  // ConfigureAwait(true) matches the default of resuming on the captured context.
                  var httpResponse = await httpClient.PutAsync(_couchDbName + "/" + NU.Id + "?rev=" + NU.Rev, httpContent).ConfigureAwait(true);
                  
                   if (httpResponse.IsSuccessStatusCode)
                   {
                        response.IsSuccess = true;
                        response.SuccessContentObject = await httpResponse.Content.ReadAsStringAsync();
                   }
                   else
                   {
                        response.IsSuccess = false;
                        response.FailedReason = httpResponse.ReasonPhrase;
                   }
                  return response;
              }

               /// <summary>
               /// Same update as PutNuvolaAsync, with the database found by reverse lookup on the
               /// centre name plus "_eventi".
               /// </summary>
               public async Task <HttpClientResponse> PutNuvolaByNomeCentroAsync(string NomeCentro, Models.Nuvola.Nuvola NU) 
              {
                  HttpClientResponse response = new HttpClientResponse();
                  var httpClient = DbHttpClient();
                 string CouchDbId ="";
             NomeCentro += "_eventi";
             foreach (var node in _couchDbNames)
            {
              if(NomeCentro == node.Value)
              {
                CouchDbId = node.Key;
              }
            }
             _couchDbName = _couchDbNames[CouchDbId];
                  var NUPut = new {
                     importo= NU.importo,
                     ricarica = NU.ricarica,
                     data_caricamento = NU.data_caricamento
                 };
                  

                  var encodedRequest = JsonConvert.SerializeObject(NUPut);
                  var httpContent = new StringContent(encodedRequest, Encoding.UTF8, "application/json");
                  var httpResponse = await httpClient.PutAsync(_couchDbName + "/" + NU.Id + "?rev=" + NU.Rev, httpContent).ConfigureAwait(true);
                  
                   if (httpResponse.IsSuccessStatusCode)
                   {
                        response.IsSuccess = true;
                        response.SuccessContentObject = await httpResponse.Content.ReadAsStringAsync();
                   }
                   else
                   {
                        response.IsSuccess = false;
                        response.FailedReason = httpResponse.ReasonPhrase;
                   }
                  return response;
              }

              /// <summary>
              /// Posts the whole serialized RicaricaNuvola to the database root, where CouchDB
              /// creates a new document and assigns an id when the body carries none.
              /// </summary>
              public async Task <HttpClientResponse> PostRicaricaNuvolaAsync(string CenterId, RicaricaNuvola Ric) 
              {
                HttpClientResponse response = new HttpClientResponse();
                var httpClient = DbHttpClient();

                var encodedRequest = JsonConvert.SerializeObject(Ric);
                var httpContent = new StringContent(encodedRequest, Encoding.UTF8, "application/json");
                _couchDbName = _couchDbNames[CenterId];
                var httpResponse = await httpClient.PostAsync(_couchDbName, httpContent).ConfigureAwait(true);
                
                if (httpResponse.IsSuccessStatusCode)
                {
                  response.IsSuccess = true;
                  response.SuccessContentObject = await httpResponse.Content.ReadAsStringAsync();
                }
                else
                {
                  response.IsSuccess = false;
                  response.FailedReason = httpResponse.ReasonPhrase; 
                }
                return response;
              }

              /// <summary>
              /// Same POST as PostRicaricaNuvolaAsync, but it carries a serialized Ricarica.
              /// </summary>
              public async Task <HttpClientResponse> PostRicaricaAsync(string CenterId, Ricarica Ric) 
              {
                HttpClientResponse response = new HttpClientResponse();
                var httpClient = DbHttpClient();

                var encodedRequest = JsonConvert.SerializeObject(Ric);
                var httpContent = new StringContent(encodedRequest, Encoding.UTF8, "application/json");
                _couchDbName = _couchDbNames[CenterId];
                var httpResponse = await httpClient.PostAsync(_couchDbName, httpContent).ConfigureAwait(true);
                
                if (httpResponse.IsSuccessStatusCode)
                {
                  response.IsSuccess = true;
                  response.SuccessContentObject = await httpResponse.Content.ReadAsStringAsync();
                }
                else
                {
                  response.IsSuccess = false;
                  response.FailedReason = httpResponse.ReasonPhrase; 
                }
                return response;
              }

              /// <summary>
              /// Creates a Ricarica document in the database found by centre name plus "_eventi";
              /// the body is serialized before that lookup runs.
              /// </summary>
              public async Task <HttpClientResponse> PostRicaricaByNomeCentroAsync(string NomeCentro, Ricarica Ric) 
              {
                HttpClientResponse response = new HttpClientResponse();
                var httpClient = DbHttpClient();

                var encodedRequest = JsonConvert.SerializeObject(Ric);
                var httpContent = new StringContent(encodedRequest, Encoding.UTF8, "application/json");
                 string CouchDbId ="";
             NomeCentro += "_eventi";
             foreach (var node in _couchDbNames)
            {
              if(NomeCentro == node.Value)
              {
                CouchDbId = node.Key;
              }
            }
             _couchDbName = _couchDbNames[CouchDbId];
                var httpResponse = await httpClient.PostAsync(_couchDbName, httpContent).ConfigureAwait(true);
                
                if (httpResponse.IsSuccessStatusCode)
                {
                  response.IsSuccess = true;
                  response.SuccessContentObject = await httpResponse.Content.ReadAsStringAsync();
                }
                else
                {
                  response.IsSuccess = false;
                  response.FailedReason = httpResponse.ReasonPhrase; 
                }
                return response;
              }

               /// <summary>
               /// Builds a new client from the factory on each call, so the headers set here apply
               /// to that client only.
               /// </summary>
               private System.Net.Http.HttpClient DbHttpClient()
         {
            var httpClient = _clientFactory.CreateClient();
            httpClient.DefaultRequestHeaders.Accept.Clear();
            // Clear removes all default headers, Accept included, before the Authorization header
            // is added.
            httpClient.DefaultRequestHeaders.Clear();
            // Relative request paths resolve against this URI, so a base with a path segment needs
            // a trailing slash or that segment gets replaced.
            httpClient.BaseAddress = new System.Uri(_couchDbUrl);
            // Encodes the configured user string as it is; the Basic scheme expects user:password
            // form, and any non-ASCII characters become question marks.
            var authToken = System.Text.Encoding.ASCII.GetBytes(_couchDbUser); 
            httpClient.DefaultRequestHeaders.Add("Authorization", $"Basic {System.Convert.ToBase64String(authToken)}");
            
            return httpClient;
         }
    }
}
