using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

// The tests share the centre's cloud documents, and a stale _rev is refused as a conflict.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveFen.Tests;

/// <summary>
/// The real Program with a signed-in client, and a client straight to the CouchDB that it uses.
/// </summary>
public sealed class Servizio : WebApplicationFactory<Program>
{
    private HttpClient _api;
    private HttpClient _couch;

    public HttpClient Api => _api ??= ClienteAutenticato();

    public HttpClient Couch => _couch ??= ClienteCouch();

    public async Task<JsonNode> Chiama(HttpMethod method, string url)
    {
        var response = await Api.SendAsync(new HttpRequestMessage(method, url));
        return JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    public async Task<JsonNode> Documento(string db, string id) =>
        JsonNode.Parse(await Couch.GetStringAsync(db + "/" + id));

    public async Task<IEnumerable<JsonNode>> Documenti(string db) =>
        (await Documento(db, "_all_docs?include_docs=true"))["rows"].AsArray().Select(row => row["doc"]);

    public async Task ScriviDocumento(string db, string id, object doc) =>
        (await Couch.PutAsJsonAsync(db + "/" + id, doc)).EnsureSuccessStatusCode();

    public async Task Aggiorna(string db, string design, string update, string id, string query) =>
        (await Couch.PostAsync($"{db}/_design/{design}/_update/{update}/{id}?{query}", null)).EnsureSuccessStatusCode();

    /// <summary>
    /// Enrols a new card in centro1 through the API and writes its "globale" entry as the
    /// registration side does.
    /// </summary>
    public async Task<string> NuovaTessera(int credito = 0)
    {
        var uid = "t" + Guid.NewGuid().ToString("N");
        (await Api.PostAsync($"/UtenteCard/{uid}/centro1", null)).EnsureSuccessStatusCode();
        await ScriviDocumento("globale", uid, new { impianto = "centro1", email = uid + "@example.com", password = "segreta" });
        await Aggiorna("centro1", "clienti", "set-credito", uid, "importo=" + credito);
        return uid;
    }

    public async Task<string> NuovoWallet(int importo)
    {
        var walletId = "wallet_" + Guid.NewGuid().ToString("N");
        await ScriviDocumento("centro1", walletId, new { ntessere_associate = 1, importo });
        return walletId;
    }

    private HttpClient ClienteAutenticato()
    {
        var client = CreateClient();
        var login = client.PostAsJsonAsync("/Utente/authenticate", new { name = "app", password = "app-password" }).Result;
        var token = (string)JsonNode.Parse(login.Content.ReadAsStringAsync().Result)["token"];
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    private HttpClient ClienteCouch()
    {
        var configuration = Services.GetRequiredService<IConfiguration>();
        var client = new HttpClient { BaseAddress = new Uri(configuration["CouchDB:URL"]) };
        var user = Convert.ToBase64String(Encoding.ASCII.GetBytes(configuration["CouchDB:User"]));
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", user);
        return client;
    }
}
