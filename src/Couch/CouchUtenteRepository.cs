/*
 * Reads and writes user records in CouchDB over HTTP. Each user is split in two: a document in the
 * global database holds email, password and impianto, and a document with the same _id in a center
 * database holds the rest, along with any shared wallet. Each request-making method gets a fresh
 * authenticated client from DbHttpClient and resolves the target database in one of three ways:
 * from a center key, from a database name that matches impianto, or through the user's global
 * document. It stores that database in the shared _couchDbName field before building its paths.
 * Most writes go through update handlers in the clienti and wallet design documents, with values
 * in the query string and an empty body, and they run in sequence with no rollback, so a failure
 * partway leaves earlier writes in place. Results come back as HttpClientResponse, with IsSuccess,
 * a body or serialized object in SuccessContentObject, and the HTTP reason phrase in FailedReason.
 */
using MelveFen.Http;
using MelveFen.Models.Utente;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace MelveFen.Couch
{
    public class CouchUtenteRepository : ICouchUtenteRepository
    {
        /// <summary>
        /// Base address of the CouchDB server, read from CouchDB:URL. DbHttpClient sets it as
        /// BaseAddress, so every request path in this class is relative and starts with a database
        /// name.
        /// </summary>
        private readonly string _couchDbUrl;

        /// <summary>
        /// Target database of the current operation. Every public method except RandomDigits writes
        /// it just before building its request paths, so it only reflects the most recent call on
        /// this instance and must be assigned again before any use.
        /// </summary>
        private string _couchDbName;
        /// <summary>
        /// Global database with one login document per user (email, password, impianto). Its
        /// impianto value selects the center database that holds the rest of the user under the
        /// same _id.
        /// </summary>
        private string _couchDbNameGlobal;
        /// <summary>
        /// Map from center key to center database name, bound from CouchDB:DbNameUtenti. Methods
        /// given a CenterId index it by key. Methods given an impianto or database name search its
        /// values instead, because documents store the database name rather than the key.
        /// </summary>
        private readonly Dictionary<string, string> _couchDbNames;
        /// <summary>
        /// Credential text sent as Basic authorization on every request; see DbHttpClient for the
        /// form it must take.
        /// </summary>
        private readonly string _couchDbUser;
        private readonly IConfiguration _configuration;
        private readonly IHttpClientFactory _clientFactory;

        /// <summary>
        /// Reads every setting once. Later configuration changes are not seen by this instance,
        /// because the values are copied into fields here.
        /// </summary>
        public CouchUtenteRepository(IConfiguration configuration, IHttpClientFactory clientFactory)
        {
            _configuration = configuration;
            _clientFactory = clientFactory;


            _couchDbUrl = _configuration["CouchDB:URL"];
            _couchDbNames = _configuration.GetSection("CouchDB:DbNameUtenti").Get<Dictionary<string, string>>();

            _couchDbUser = _configuration["CouchDB:User"];
            // Starts empty; each method assigns a real name before sending anything.
            _couchDbName = "";
            _couchDbNameGlobal = "globale";


        }

        // delete
        public async Task<HttpClientResponse> DeleteUtenteAsync(string id, string rev, string CenterId)
        {
            // Deletes a user document from the center database for key CenterId. CouchDB requires
            // the current revision in rev, and a stale one yields a 409 Conflict reported as
            // IsSuccess false. On success the body is CouchDB's JSON reply carrying the deletion
            // revision.
            HttpClientResponse response = new HttpClientResponse();
            var dbClient = DbHttpClient();
            // CenterId must be a key of the map; an unknown key throws KeyNotFoundException before
            // any request is sent.
            _couchDbName = _couchDbNames[CenterId];
            var result = await dbClient.DeleteAsync(_couchDbName + "/" + id + "?rev=" + rev);

            if (result.IsSuccessStatusCode)
            {
                response.IsSuccess = true;
                response.SuccessContentObject = await result.Content.ReadAsStringAsync();
            }
            else
            {
                response.IsSuccess = false;
                response.FailedReason = result.ReasonPhrase;
            }

            return response;
        }
        // get
        public async Task<HttpClientResponse> GetUtenteAsync(string id, string NomeCentro)
        {
            // Fetches one user document from a center database chosen by name, since NomeCentro is
            // matched against the map's values and not its keys, and returns the raw JSON
            // unchanged.
            HttpClientResponse response = new HttpClientResponse();
            var dbClient = DbHttpClient();
            string IdCenter = "";
            // Value-to-key lookup in which the last matching entry wins. On a match, reading the
            // key back yields NomeCentro itself: map {"1":"centro_a"} with NomeCentro "centro_a"
            // gives key "1", then name "centro_a". With no match the key stays empty, and the
            // indexer throws KeyNotFoundException unless the map has an empty key.
            foreach (var item in _couchDbNames)
            {
                if (NomeCentro == item.Value)
                {
                    IdCenter = item.Key;
                }
            }
            _couchDbName = _couchDbNames[IdCenter];
            var result = await dbClient.GetAsync(_couchDbName + "/" + id);

            if (result.IsSuccessStatusCode)
            {
                response.IsSuccess = true;
                response.SuccessContentObject = await result.Content.ReadAsStringAsync();
            }
            else
            {
                response.IsSuccess = false;
                response.FailedReason = result.ReasonPhrase;
            }

            return response;
        }
        /// <summary>
        /// Logs a user in by email and password and returns the merged user as JSON. It searches
        /// the global view for rows keyed by the email and takes the row whose password matches. It
        /// then reads the center document with the same _id, overlays the login fields from the
        /// global row, adds the other cards sharing the wallet, and takes credito from the wallet
        /// document.
        /// </summary>
        public async Task<HttpClientResponse> GetUtenteByEmailAsync(string email, string password)
        {
            UtenteGlobal GlobaleUtente = new UtenteGlobal();
            HttpClientResponse response = new HttpClientResponse();
            var dbClient = DbHttpClient();
            //deserializza la response in un oggetto dinamico
            var result = await dbClient.GetAsync(_couchDbNameGlobal + "/_design/clienti/_view/Elenco_email?key=" + Uri.EscapeDataString(JsonConvert.SerializeObject(email ?? "")));
            // The request above passes the view key as JSON: the email is serialized to a quoted
            // JSON string and then URL-escaped, and a null email is sent as the JSON empty string.
            string jsonString = await result.Content.ReadAsStringAsync();
            dynamic json = JsonConvert.DeserializeObject(jsonString);
            // Each row's value is cast to an object carrying _id, impianto, email and password; a
            // row whose value is not an object makes the cast throw.
            var users = (JArray)json["rows"];
            bool Trovato = false;
            foreach (var user in users)
            {

                JObject jObject = (JObject)user["value"];
                // Ordinal string comparison with the stored password. If several rows match, each
                // later match overwrites the fields copied from an earlier one.
                if ((string)jObject["password"] == password)
                {
                    Trovato = true;
                    GlobaleUtente._id = (string)jObject["_id"];
                    GlobaleUtente.impianto = (string)jObject["impianto"];
                    GlobaleUtente.email = (string)jObject["email"];
                    GlobaleUtente.password = (string)jObject["password"];
                }

            }
            //se la query non trova nulla errore
            if (!Trovato)
            {
                // An unknown email and a wrong password give the same message, and no center
                // database is contacted.
                response.IsSuccess = false;
                response.FailedReason = "email/password not found";
                return response;
            }
            string IdCenter = "";
            // Same value-to-key lookup as in GetUtenteAsync, driven by the impianto of the matched
            // global row.
            foreach (var item in _couchDbNames)
            {
                if (GlobaleUtente.impianto == item.Value)
                {
                    IdCenter = item.Key;
                }
            }

            _couchDbName = _couchDbNames[IdCenter];

            // The center document shares its _id with the global one, which is what joins the two
            // halves of a user.
            var result2 = await dbClient.GetAsync(_couchDbName + "/" + GlobaleUtente._id);

            if (result2.IsSuccessStatusCode)
            {
                response.IsSuccess = true;
                response.SuccessContentObject = await result2.Content.ReadAsStringAsync();
                // Login fields live in the global database, so they are copied over the center
                // copy before the result is built.
                Utente UtenteTrovato = JsonConvert.DeserializeObject<Utente>(response.SuccessContentObject);
                UtenteTrovato.impianto = GlobaleUtente.impianto;
                UtenteTrovato.email = GlobaleUtente.email;
                UtenteTrovato.password = GlobaleUtente.password;
                // The wallet view is keyed by wallet id, wrapped in quotes to form a JSON string
                // key. This request is sent even when walletId is null or empty. If it fails, the
                // response keeps the raw center document from the read above, still with IsSuccess
                // true and without the overlaid fields.
                var result3 = await dbClient.GetAsync(_couchDbName + "/_design/wallet/_view/Elenco_wallet_clienti?key=\"" + UtenteTrovato.walletId + "\"");

                if (result3.IsSuccessStatusCode)
                {
                    response.IsSuccess = true;
                    response.SuccessContentObject = await result3.Content.ReadAsStringAsync();
                    dynamic json2 = JsonConvert.DeserializeObject(response.SuccessContentObject);
                    var users2 = (JArray)json2["rows"];
                    foreach (var user in users2)
                    {

                        // Each row value is an array whose first element is a user id; the next
                        // two elements go to TesseraSlave unchanged. Rows carrying this user's own
                        // id are skipped. Example: rows for ids A (this user), B and C produce two
                        // cards, B and C.
                        JArray jArray = (JArray)user["value"];
                        if ((string)jArray[0] != GlobaleUtente._id)
                        {
                            var Tessera = new TesseraSlave((string)jArray[0], (string)jArray[1], (string)jArray[2]);
                            UtenteTrovato.tessere_slave.Add(Tessera);
                        }
                    }
                    // Credit is taken from the shared wallet document and replaces credito stored
                    // on the user; users without a wallet keep their own credito.
                    if (UtenteTrovato.walletId != null && UtenteTrovato.walletId != "")
                    {
                        var result4 = await dbClient.GetAsync(_couchDbName + "/" + UtenteTrovato.walletId);

                        string responseBody4 = await result4.Content.ReadAsStringAsync();
                        var Wallet = JsonConvert.DeserializeObject<Wallet>(responseBody4);
                        UtenteTrovato.credito = Wallet.importo;
                    }
                    // The final payload is the merged Utente, not any raw CouchDB reply.
                    response.SuccessContentObject = JsonConvert.SerializeObject(UtenteTrovato);
                }
            }
            else
            {
                response.IsSuccess = false;
                response.FailedReason = result2.ReasonPhrase;
            }
            return response;
        }

        /// <summary>
        /// Builds the same merged user as GetUtenteByEmailAsync, but starts from the global
        /// document with this id instead of an email and password search. It differs in three ways.
        /// The wallet view is queried only when walletId is set. credito is taken from the wallet
        /// only when that view request succeeds. After a successful center read, the result is
        /// always the serialized merged user.
        /// </summary>
        public async Task<HttpClientResponse> GetUtenteByUIDAsync(string id)
        {
            HttpClientResponse response = new HttpClientResponse();
            var dbClient = DbHttpClient();
            var result = await dbClient.GetAsync(_couchDbNameGlobal + "/" + id);
            if (result.IsSuccessStatusCode)
            {
                // IsSuccess is not set here; it becomes true only once the center read also
                // succeeds.
                response.SuccessContentObject = await result.Content.ReadAsStringAsync();


                // The global document supplies impianto, which picks the center database. A null
                // or unmatched impianto leaves the key empty and ends in KeyNotFoundException at
                // the indexer.
                var GlobaleUtente = JsonConvert.DeserializeObject<UtenteGlobal>(response.SuccessContentObject);
                string IdCenter = "";
                foreach (var item in _couchDbNames)
                {
                    if (GlobaleUtente.impianto == item.Value)
                    {
                        IdCenter = item.Key;
                    }
                }

                _couchDbName = _couchDbNames[IdCenter];
                // Same id in the center database, as in the email path.
                var result2 = await dbClient.GetAsync(_couchDbName + "/" + id);
                if (result2.IsSuccessStatusCode)
                {
                    response.IsSuccess = true;
                    response.SuccessContentObject = await result2.Content.ReadAsStringAsync();
                    Utente UtenteTrovato = JsonConvert.DeserializeObject<Utente>(response.SuccessContentObject);
                    UtenteTrovato.impianto = GlobaleUtente.impianto;
                    UtenteTrovato.email = GlobaleUtente.email;
                    UtenteTrovato.password = GlobaleUtente.password;
                    if (UtenteTrovato.walletId != null && UtenteTrovato.walletId != "")
                    {

                        var result3 = await dbClient.GetAsync(_couchDbName + "/_design/wallet/_view/Elenco_wallet_clienti?key=\"" + UtenteTrovato.walletId + "\"");

                        if (result3.IsSuccessStatusCode)
                        {
                            response.IsSuccess = true;
                            response.SuccessContentObject = await result3.Content.ReadAsStringAsync();
                            dynamic json2 = JsonConvert.DeserializeObject(response.SuccessContentObject);
                            var users2 = (JArray)json2["rows"];
                            foreach (var user in users2)
                            {

                                JArray jArray = (JArray)user["value"];
                                if ((string)jArray[0] != GlobaleUtente._id)
                                {
                                    var Tessera = new TesseraSlave((string)jArray[0], (string)jArray[1], (string)jArray[2]);
                                    UtenteTrovato.tessere_slave.Add(Tessera);
                                }
                            }
                            var result4 = await dbClient.GetAsync(_couchDbName + "/" + UtenteTrovato.walletId);

                            string responseBody4 = await result4.Content.ReadAsStringAsync();
                            var Wallet = JsonConvert.DeserializeObject<Wallet>(responseBody4);
                            UtenteTrovato.credito = Wallet.importo;
                        }
                    }
                    response.SuccessContentObject = JsonConvert.SerializeObject(UtenteTrovato);
                }
                else
                {
                    response.IsSuccess = false;
                    response.FailedReason = result2.ReasonPhrase;
                }
            }
            else
            {
                response.IsSuccess = false;
                response.FailedReason = result.ReasonPhrase;
            }

            return response;
        }
        /// <summary>
        /// Returns the center database name for a user, which is a value of the map and not its
        /// key. It is found through the impianto of the global document with that uid. It also
        /// writes that name into _couchDbName, so callers that assign its result repeat the same
        /// write. When the global read fails it returns an empty string, and callers then build
        /// paths such as "/_design/..." with no database segment.
        /// </summary>
        public async Task<string> GetIdCenter(string uid)
        {
            HttpClientResponse response = new HttpClientResponse();
            var dbClient = DbHttpClient();
            var result = await dbClient.GetAsync(_couchDbNameGlobal + "/" + uid);
            // Reset first, so a failed read returns an empty string rather than the database of an
            // earlier call.
            _couchDbName = "";
            if (result.IsSuccessStatusCode)
            {
                response.SuccessContentObject = await result.Content.ReadAsStringAsync();


                var GlobaleUtente = JsonConvert.DeserializeObject<UtenteGlobal>(response.SuccessContentObject);
                string IdCenter = "";
                foreach (var item in _couchDbNames)
                {
                    if (GlobaleUtente.impianto == item.Value)
                    {
                        IdCenter = item.Key;
                    }
                }
                _couchDbName = _couchDbNames[IdCenter];

            }
            return _couchDbName;
        }

        /// <summary>
        /// Value-to-key-to-value lookup used by GetWalletAsync. It returns impianto itself when
        /// some entry has it as a value, and otherwise throws KeyNotFoundException via the empty
        /// key. The last matching key wins, which only matters if two keys share a database name.
        /// </summary>
        private string Get_NomeDb_from_Impianto(string impianto)
        {
            string id = "";
            foreach (var item in _couchDbNames)
            {
                if (impianto == item.Value)
                {
                    id = item.Key;
                }
            }
            return _couchDbNames[id];
            
        }
        public async Task<HttpClientResponse> GetWalletAsync(string id_wallet,string NomeImpianto)
        {
            // Reads a wallet document by id from the center database named NomeImpianto and
            // returns its raw JSON body.
            HttpClientResponse response = new HttpClientResponse();
            var dbClient = DbHttpClient();
            // NomeImpianto must be one of the configured database names, as
            // Get_NomeDb_from_Impianto requires.
            _couchDbName = Get_NomeDb_from_Impianto(NomeImpianto);
            var result = await dbClient.GetAsync(_couchDbName + "/" + id_wallet);

            if (result.IsSuccessStatusCode)
            {
                response.IsSuccess = true;
                response.SuccessContentObject = await result.Content.ReadAsStringAsync();
                dynamic UtenteTrovato = JsonConvert.DeserializeObject(response.SuccessContentObject);
                UtenteTrovato.componenti = new JArray();
                UtenteTrovato.componenti.Add("primo");
                
            }
            else
            {
                response.IsSuccess = false;
                response.FailedReason = result.ReasonPhrase;
            }
            return response;
        }


        // Posting
        public async Task<HttpClientResponse> PostUtenteAsync(Utente enrollCourse, string CenterId)
        {
            // Creates a user document in the center database for key CenterId by POSTing the
            // serialized Utente to the database root. CouchDB assigns an id when the body has
            // none, and its reply with id and rev is returned as is. Only the center database is
            // written here.
            HttpClientResponse response = new HttpClientResponse();
            var dbClient = DbHttpClient();

            string stringPayload = JsonConvert.SerializeObject(enrollCourse);
            var httpContent = new StringContent(stringPayload, Encoding.UTF8, "application/json");

            _couchDbName = _couchDbNames[CenterId];
            // ConfigureAwait(true) resumes on the captured context, the same as a plain await.
            var responseMessage = await dbClient.PostAsync(_couchDbName, httpContent).ConfigureAwait(true);
            if (responseMessage.IsSuccessStatusCode)
            {
                response.IsSuccess = true;
                response.SuccessContentObject = await responseMessage.Content.ReadAsStringAsync();
            }
            else
            {
                response.IsSuccess = false;
                response.FailedReason = responseMessage.ReasonPhrase;
            }

            return response;
        }
        public async Task<HttpClientResponse> PostUtenteAsync(Utente UT)
        {
            // Updates an existing user field by field through the clienti update-field handler:
            // email and password in the global database, then nome, cognome, cf and EnrolledOn in
            // the center database. Each call is sent only if the previous one succeeded, so the
            // first failure stops the chain and its reason phrase is returned while fields already
            // written stay written. Example: if cognome fails, email, password and nome are
            // updated but cf and EnrolledOn are not.
            HttpClientResponse response = new HttpClientResponse();
            var dbClient = DbHttpClient();

            // Every value travels in the query string, so one empty JSON body is reused for all
            // the POSTs.
            var httpContent = new StringContent("", Encoding.UTF8, "application/json");

            //globale update email and pw
            var responseMessage = await dbClient.PostAsync(_couchDbNameGlobal + "/_design/clienti/_update/update-field/" + UT._id + "?field=email&value=" + Uri.EscapeDataString(UT.email ?? ""), httpContent).ConfigureAwait(true);
            // Values are URL-escaped, and a null field is sent as an empty value rather than
            // skipped.
            if (responseMessage.IsSuccessStatusCode) responseMessage = await dbClient.PostAsync(_couchDbNameGlobal + "/_design/clienti/_update/update-field/" + UT._id + "?field=password&value=" + Uri.EscapeDataString(UT.password ?? ""), httpContent).ConfigureAwait(true);

            //centro update rest
            _couchDbName = await GetIdCenter(UT._id);


            // GetIdCenter on the line above runs even when an email or password update failed; the
            // status guard on each following call still stops the center updates.
            if (responseMessage.IsSuccessStatusCode) responseMessage = await dbClient.PostAsync(_couchDbName + "/_design/clienti/_update/update-field/" + UT._id + "?field=nome&value=" + Uri.EscapeDataString(UT.nome ?? ""), httpContent).ConfigureAwait(true);
            if (responseMessage.IsSuccessStatusCode) responseMessage = await dbClient.PostAsync(_couchDbName + "/_design/clienti/_update/update-field/" + UT._id + "?field=cognome&value=" + Uri.EscapeDataString(UT.cognome ?? ""), httpContent).ConfigureAwait(true);
            if (responseMessage.IsSuccessStatusCode) responseMessage = await dbClient.PostAsync(_couchDbName + "/_design/clienti/_update/update-field/" + UT._id + "?field=cf&value=" + Uri.EscapeDataString(UT.cf ?? ""), httpContent).ConfigureAwait(true);
            // EnrolledOn is sent as the text of its default ToString.
            if (responseMessage.IsSuccessStatusCode) responseMessage = await dbClient.PostAsync(_couchDbName + "/_design/clienti/_update/update-field/" + UT._id + "?field=EnrolledOn&value=" + UT.EnrolledOn.ToString(), httpContent).ConfigureAwait(true);


            if (responseMessage.IsSuccessStatusCode)
            {
                response.IsSuccess = true;
                // On success the input object itself is serialized; nothing is read back from
                // CouchDB.
                response.SuccessContentObject = JsonConvert.SerializeObject(UT); ;
            }
            else
            {
                response.IsSuccess = false;
                response.FailedReason = responseMessage.ReasonPhrase;
                // On failure the input is still serialized into SuccessContentObject, next to
                // FailedReason.
                response.SuccessContentObject = JsonConvert.SerializeObject(UT);
            }

            return response;
        }

        public async Task<HttpClientResponse> PutRicaricaSempliceAsync(string UID, RicaricaSemplice ric)
        {
            // Appends a recharge record to user UID through the clienti push-ricarica handler in
            // the user's center database. importo, dove and dataora go into the query string as
            // they are. The reply is reduced to a fixed message, so CouchDB's answer is not passed
            // on.
            HttpClientResponse response = new HttpClientResponse();
            var dbClient = DbHttpClient();

            var httpContent = new StringContent("", Encoding.UTF8, "application/json");

            // Resolves the center through the global document; an unknown UID leaves the database
            // name empty.
            _couchDbName = await GetIdCenter(UID);

            var responseMessage = await dbClient.PostAsync(_couchDbName + "/_design/clienti/_update/push-ricarica/" + UID + "?value=" + ric.importo.ToString() + "&dove=" + ric.dove + "&dataora=" + ric.dataora, httpContent).ConfigureAwait(true);

            if (responseMessage.IsSuccessStatusCode)
            {
                response.IsSuccess = true;
                response.SuccessContentObject = "ricarica semplice Inserita"; ;
            }
            else
            {
                response.IsSuccess = false;
                response.FailedReason = responseMessage.ReasonPhrase;
                response.SuccessContentObject = "Ricarica Semplice error";
            }

            return response;
        }
        public async Task<HttpClientResponse> AddCreditoAsync(string UID, int Amount)
        {
            // Adds Amount to a user's credit and records the recharge. A user without a wallet is
            // credited on their own document through ricarica. A user with a wallet is credited on
            // the wallet through incrementa-wallet, so every card sharing it sees the new balance.
            // A record with the same Amount is then pushed to the user and to each slave card.
            // Example: Amount 500 for a user whose wallet has two other cards raises the wallet by
            // 500 once and writes three records of 500.
            HttpClientResponse response = new HttpClientResponse();
            var dbClient = DbHttpClient();

            var httpContent = new StringContent("", Encoding.UTF8, "application/json");

            // GetUtenteByUIDAsync on the next line resolves and writes the same database again.
            _couchDbName = await GetIdCenter(UID);
            // The merged user supplies walletId and tessere_slave, and it is read before any
            // write.
            response = await GetUtenteByUIDAsync(UID);

            if (response.IsSuccess == true)
            {
                var UtenteTrovato = JsonConvert.DeserializeObject<Utente>(response.SuccessContentObject);
                // Null and empty walletId are both treated as having no wallet.
                if (UtenteTrovato.walletId == "" || UtenteTrovato.walletId == null)
                {
                    var responseMessage = await dbClient.PostAsync(_couchDbName + "/_design/clienti/_update/ricarica/" + UID + "?value=" + Amount.ToString(), httpContent).ConfigureAwait(true);
                    if (responseMessage.IsSuccessStatusCode == false)
                    {
                        response.IsSuccess = false;
                        response.FailedReason = responseMessage.ReasonPhrase;
                        return response;
                    }

                    // UpdatedOn is stamped in local time to the second. Its outcome is not
                    // checked, so only the credit step can end this branch with a failure.
                    responseMessage = await dbClient.PostAsync(_couchDbName + "/_design/clienti/_update/update-field/" + UID + "?field=UpdatedOn&value=" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"), httpContent).ConfigureAwait(true);
                }
                else
                {
                    var responseMessage = await dbClient.PostAsync(_couchDbName + "/_design/wallet/_update/incrementa-wallet/" + UtenteTrovato.walletId + "?value=" + Amount.ToString(), httpContent).ConfigureAwait(true);
                    if (responseMessage.IsSuccessStatusCode == false)
                    {
                        response.IsSuccess = false;
                        response.FailedReason = responseMessage.ReasonPhrase;
                        return response;
                    }

                    // The wallet's UpdatedOn goes through the clienti update-field handler with
                    // the wallet id, while AddAssociatedCardAsync uses the wallet set-field
                    // handler for the same field. This result is not checked either.
                    responseMessage = await dbClient.PostAsync(_couchDbName + "/_design/clienti/_update/update-field/" + UtenteTrovato.walletId + "?field=UpdatedOn&value=" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"), httpContent).ConfigureAwait(true);
                }
                // A single record object is built once and reused, so every card receives the same
                // amount, timestamp and fixed dove label.
                var RC = new RicaricaSemplice(Amount, DateTime.Now.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss"), "AppDocciaPay");
                // This push's result is replaced by the loop's results and then by the success set
                // after the loop. Only a failing slave card ends the method early, returning that
                // card's failure.
                response = await PutRicaricaSempliceAsync(UID, RC);
                // The slave list already excludes the user itself, so no card is recorded twice.
                foreach (var Tessera in UtenteTrovato.tessere_slave)
                {
                    response = await (PutRicaricaSempliceAsync(Tessera.uid, RC));
                    if (response.IsSuccess == false)
                    {
                        return response;
                    }
                }
                response.IsSuccess = true;
                response.SuccessContentObject = "Ricarica semplice Inserita"; ;
            }
            else
            {
                // Covers any failed read in GetUtenteByUIDAsync, whether the global or the center
                // document was missing.
                response.IsSuccess = false;
                response.FailedReason = "User non found";
                response.SuccessContentObject = "Ricarica Semplice error";
            }

            return response;
        }
        public async Task<HttpClientResponse> AddAssociatedCardAsync(string UID_Master, string UID_Slave, string impianto)
        {
            // Joins card UID_Slave to the wallet of UID_Master in the center database named
            // impianto, creating the wallet first when the master has none. Example: master
            // credito 30 with no wallet and slave credito 20. The new wallet gets importo 30 and
            // count 1, and the master goes to 0. Then the slave goes to 0, the wallet to 50 and
            // the count to 2. A checked failure returns at once, leaving earlier writes in place.
            HttpClientResponse response = new HttpClientResponse();
            var dbClient = DbHttpClient();

            var httpContent = new StringContent("", Encoding.UTF8, "application/json");
            string id_center = "";
            // impianto must be a configured database name. The key is kept as well, because
            // PostWalletAsync needs the center key.
            foreach (var item in _couchDbNames)
            {
                if (impianto == item.Value)
                {
                    id_center = item.Key;
                }

            }
            _couchDbName = _couchDbNames[id_center];

            var result = await dbClient.GetAsync(_couchDbName + "/" + UID_Master);
            if (result.IsSuccessStatusCode)
            {
                response.IsSuccess = true;
                response.SuccessContentObject = await result.Content.ReadAsStringAsync();
                Utente UtenteMaster = JsonConvert.DeserializeObject<Utente>(response.SuccessContentObject);
                if (UtenteMaster.walletId == "" || UtenteMaster.walletId == null)
                {
                    Wallet WT = new Wallet();
                    // The id is "wallet_" plus ten decimal digits, for example
                    // "wallet_0427193856"; the digits are text, so leading zeros are kept.
                    WT.Id = "wallet_"+RandomDigits(10);
                    Console.WriteLine(WT.Id);
                    WT.ntessere_associate = 1;
                    // The master's existing credit seeds the new wallet and is zeroed on the
                    // master below, so it is moved rather than copied.
                    WT.importo = (int)UtenteMaster.credito;
                    WT.CreatedOn = DateTime.Now;
                    WT.UpdatedOn = DateTime.Now;

                    response = await (PostWalletAsync(WT, id_center));
                    if (response.IsSuccess == false)
                    {
                        return response;
                    }
                    // The in-memory walletId is set here, and the slave steps below read it from
                    // this object, not from CouchDB.
                    UtenteMaster.walletId = WT.Id;

                    var resultUpdate3 = await dbClient.PostAsync(_couchDbName + "/_design/clienti/_update/update-field/" + UID_Master + "?field=walletId&value=" + UtenteMaster.walletId, httpContent).ConfigureAwait(true);
                    var resultUpdateZero2 = await dbClient.PostAsync(_couchDbName + "/_design/clienti/_update/set-credito/" + UID_Master + "?importo=0", httpContent).ConfigureAwait(true);
                }
                // Runs whether or not the master already had a wallet, so associating again keeps
                // isMaster at 1; its result is not checked.
                var resultUpdateIsMater = await dbClient.PostAsync(_couchDbName + "/_design/clienti/_update/update-field/" + UID_Master + "?field=isMaster&value=1", httpContent).ConfigureAwait(true);
                var result2 = await dbClient.GetAsync(_couchDbName + "/" + UID_Slave);
                if (result2.IsSuccessStatusCode)
                {
                    response.IsSuccess = true;
                    response.SuccessContentObject = await result2.Content.ReadAsStringAsync();
                    Utente UtenteSlave = JsonConvert.DeserializeObject<Utente>(response.SuccessContentObject);

                    // The slave's credit is zeroed before it is added to the wallet. If the
                    // increment below fails, the slave is already at zero and the wallet is
                    // unchanged.
                    var resultUpdateZero = await dbClient.PostAsync(_couchDbName + "/_design/clienti/_update/set-credito/" + UID_Slave + "?importo=0", httpContent).ConfigureAwait(true);
                    if (resultUpdateZero.IsSuccessStatusCode == false)
                    {
                        response.IsSuccess = false;
                        response.FailedReason = resultUpdateZero.ReasonPhrase;
                        return response;
                    }
                    // UtenteSlave.credito is the value read before zeroing, so the amount added is
                    // the slave's balance at the time of the read.
                    var resultUpdate1 = await dbClient.PostAsync(_couchDbName + "/_design/wallet/_update/incrementa-wallet/" + UtenteMaster.walletId+"?value=" +UtenteSlave.credito.ToString(), httpContent).ConfigureAwait(true);
                    if (resultUpdate1.IsSuccessStatusCode == false)
                    {
                        response.IsSuccess = false;
                        response.FailedReason = resultUpdate1.ReasonPhrase;
                        return response;
                    }

                    // A slave already on this wallet is not counted twice. A slave with no wallet
                    // or another wallet raises the count by 1, and that other wallet is not
                    // changed here.
                    if (UtenteSlave.walletId != UtenteMaster.walletId)
                    {
                        // The outcome of the walletId write is not checked; only the count
                        // increment decides whether this step fails.
                        var resultUpdate2 = await dbClient.PostAsync(_couchDbName + "/_design/clienti/_update/update-field/" + UID_Slave + "?field=walletId&value=" + UtenteMaster.walletId, httpContent).ConfigureAwait(true);
                        var resultUpdate = await dbClient.PostAsync(_couchDbName + "/_design/wallet/_update/incrementa-persone-wallet/" + UtenteMaster.walletId + "?value=1", httpContent).ConfigureAwait(true);
                        if (resultUpdate.IsSuccessStatusCode == false)
                        {
                            response.IsSuccess = false;
                            response.FailedReason = resultUpdate.ReasonPhrase;
                            return response;
                        }
                    }
                    var resultUpdate4 = await dbClient.PostAsync(_couchDbName + "/_design/clienti/_update/update-field/" + UID_Slave + "?field=isMaster&value=0", httpContent).ConfigureAwait(true);
                    if (resultUpdate4.IsSuccessStatusCode == false)
                    {
                        response.IsSuccess = false;
                        response.FailedReason = resultUpdate4.ReasonPhrase;
                        return response;
                    }
                    // The wallet's UpdatedOn is written through the wallet set-field handler, with
                    // seven fractional-second digits.
                    var resultUpdate5 = await dbClient.PostAsync(_couchDbName + "/_design/wallet/_update/set-field/" + UtenteMaster.walletId + "?field=UpdatedOn&value=" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), httpContent).ConfigureAwait(true);
                    if (resultUpdate5.IsSuccessStatusCode == false)
                    {
                        response.IsSuccess = false;
                        response.FailedReason = resultUpdate5.ReasonPhrase;
                        return response;
                    }
                }
                else
                {
                    response.IsSuccess = false;
                    response.FailedReason = result2.ReasonPhrase;
                }
            }
            else
            {
                response.IsSuccess = false;
                response.FailedReason = result.ReasonPhrase;
            }
            return response;
        }
        /// <summary>
        /// Builds a string of length decimal digits, each from Next(10) in the range 0 to 9; a
        /// length of zero or less yields an empty string. A new Random is created on each call.
        /// </summary>
        public string RandomDigits(int length)
        {
            var random = new Random();
            string s = string.Empty;
            for (int i = 0; i < length; i++)
                s = String.Concat(s, random.Next(10).ToString());
            return s;
        }
        public async Task<HttpClientResponse> DeleteAssociatedCardAsync(string UID_Master, string UID_Slave, string impianto)
        {
            // Detaches UID_Slave from its wallet in the center database named impianto. It clears
            // the card's walletId, lowers the wallet's card count by one and stamps the wallet's
            // UpdatedOn. Only cards whose isMaster is 0 or null are detached; a master card is
            // refused with a message.
            HttpClientResponse response = new HttpClientResponse();
            var dbClient = DbHttpClient();

            var httpContent = new StringContent("", Encoding.UTF8, "application/json");

            string id_center = "";
            foreach (var item in _couchDbNames)
            {
                if (impianto == item.Value)
                {
                    id_center = item.Key;
                }

            }
            _couchDbName = _couchDbNames[id_center];


            var result = await dbClient.GetAsync(_couchDbName + "/" + UID_Slave);
            if (result.IsSuccessStatusCode)
            {
                response.IsSuccess = true;
                response.SuccessContentObject = await result.Content.ReadAsStringAsync();
                Utente UtenteSlave = JsonConvert.DeserializeObject<Utente>(response.SuccessContentObject);
                //questo controllo vede se la tessera che devo cancellare è slave
                if (UtenteSlave.isMaster == 0 || UtenteSlave.isMaster == null)
                {
                    // walletId is written as an empty value. The old id is still held in
                    // UtenteSlave, read before this call, which lets the next two requests address
                    // the wallet the card is leaving.
                    var resultUpdate3 = await dbClient.PostAsync(_couchDbName + "/_design/clienti/_update/update-field/" + UID_Slave + "?field=walletId&value=", httpContent).ConfigureAwait(true);
                    //poi diminuisco le persone associate nel wallet


                    var resultUpdate = await dbClient.PostAsync(_couchDbName + "/_design/wallet/_update/incrementa-persone-wallet/" + UtenteSlave.walletId + "?value=-1", httpContent).ConfigureAwait(true);
                    // None of the three results are checked, so the method reports success with
                    // the slave document read above whenever that read worked.
                    var resultUpdate2 = await dbClient.PostAsync(_couchDbName + "/_design/wallet/_update/set-field/" + UtenteSlave.walletId + "?field=UpdatedOn&value=" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), httpContent).ConfigureAwait(true);
                    
                }
                else
                {
                    response.IsSuccess = false;
                    response.FailedReason = "Utente che vuoi disassociare non è slave";
                }
            }
            else
            {
                response.IsSuccess = false;
                response.FailedReason = result.ReasonPhrase;
            }
            return response;
        }

        public async Task<HttpClientResponse> PostWalletAsync(Wallet wal, string CenterId)
        {
            // Creates a wallet document in the center database for key CenterId by POSTing the
            // serialized Wallet, and returns CouchDB's reply with id and rev.
            // AddAssociatedCardAsync calls it with the id it generated.
            HttpClientResponse response = new HttpClientResponse();
            var dbClient = DbHttpClient();

            string stringPayload = JsonConvert.SerializeObject(wal);
            var httpContent = new StringContent(stringPayload, Encoding.UTF8, "application/json");

            _couchDbName = _couchDbNames[CenterId];
            var responseMessage = await dbClient.PostAsync(_couchDbName, httpContent).ConfigureAwait(true);
            if (responseMessage.IsSuccessStatusCode)
            {
                response.IsSuccess = true;
                response.SuccessContentObject = await responseMessage.Content.ReadAsStringAsync();
            }
            else
            {
                response.IsSuccess = false;
                response.FailedReason = responseMessage.ReasonPhrase;
            }

            return response;
        }

        // put

        public async Task<HttpClientResponse> PutUtenteAsync(DocUtente update, string CenterId)
        {
            // Replaces a center user document through PUT at update.Rev. A CouchDB PUT replaces
            // the whole document, so fields outside the list below, such as isMaster written by
            // the card methods, do not survive this call. A stale revision gives a 409 Conflict
            // and IsSuccess false.
            HttpClientResponse response = new HttpClientResponse();
            var dbClient = DbHttpClient();
            // The anonymous type fixes the exact JSON property names sent; the id and revision go
            // in the URL instead of the body.
            var ut = new
            {
                num = update.num,
                nome = update.nome,
                cognome = update.cognome,
                nascita = update.nascita,
                indirizzo = update.indirizzo,
                paese = update.paese,
                cap = update.cap,
                cf = update.cf,
                black = update.black,
                credito = update.credito,
                walletId = update.walletId,
                gruppo = update.gruppo,
                nome_gruppo = update.nome_gruppo,
                gratis = update.gratis,
                ricariche = update.ricariche,
                EnrolledOn = update.EnrolledOn,
                UpdatedOn = update.UpdatedOn
            };
            string stringPayload = JsonConvert.SerializeObject(ut);
            var httpContent = new StringContent(stringPayload, Encoding.UTF8, "application/json");

            _couchDbName = _couchDbNames[CenterId];
            var responseMessage = await dbClient.PutAsync(_couchDbName + "/" + update.Id + "?rev=" + update.Rev, httpContent).ConfigureAwait(true);
            if (responseMessage.IsSuccessStatusCode)
            {
                response.IsSuccess = true;
                response.SuccessContentObject = await responseMessage.Content.ReadAsStringAsync();
            }
            else
            {
                response.IsSuccess = false;
                response.FailedReason = responseMessage.ReasonPhrase;
            }

            return response;
        }

        public async Task<HttpClientResponse> PutWalletAsync(WalletUpdate update, string CenterId)
        {
            // Replaces a wallet document with the whole serialized WalletUpdate at update.Rev. As
            // with PutUtenteAsync, a stale revision gets a conflict and IsSuccess false.
            HttpClientResponse response = new HttpClientResponse();
            var dbClient = DbHttpClient();
            string stringPayload = JsonConvert.SerializeObject(update);
            var httpContent = new StringContent(stringPayload, Encoding.UTF8, "application/json");
            _couchDbName = _couchDbNames[CenterId];
            var responseMessage = await dbClient.PutAsync(_couchDbName + "/" + update.Id + "?rev=" + update.Rev, httpContent).ConfigureAwait(true);
            if (responseMessage.IsSuccessStatusCode)
            {
                response.IsSuccess = true;
                response.SuccessContentObject = await responseMessage.Content.ReadAsStringAsync();
            }
            else
            {
                response.IsSuccess = false;
                response.FailedReason = responseMessage.ReasonPhrase;
            }

            return response;
        }

        private HttpClient DbHttpClient()
        {
            // Each call gets its own client from the factory, so the headers and BaseAddress set
            // here do not affect other clients.
            HttpClient client = _clientFactory.CreateClient();
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Clear();
            // Request paths built elsewhere are relative and resolve against this URL by standard
            // URI rules, so a base URL with a path segment needs a trailing slash or that segment
            // is replaced.
            client.BaseAddress = new Uri(_couchDbUrl);
            var byteArray = Encoding.ASCII.GetBytes(_couchDbUser);
            // Basic authentication sends base64 of a "name:password" pair, so CouchDB:User must
            // hold that pair in that form. ASCII encoding turns any non-ASCII character into '?'
            // before encoding.
            client.DefaultRequestHeaders.Add("Authorization", "Basic " + Convert.ToBase64String(byteArray));

            return client;
        }
    }
}
