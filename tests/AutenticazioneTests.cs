using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace MelveFen.Tests;

public class AutenticazioneTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly HttpClient _client;

    public AutenticazioneTests(WebApplicationFactory<Program> factory)
    {
        _client = factory.CreateClient();
    }

    [Theory]
    [InlineData("/Utente/authenticate")]
    [InlineData("/UtenteGlobale/authenticate")]
    [InlineData("/UtenteCard/authenticate")]
    public async Task Il_token_del_account_configurato_apre_gli_endpoint_protetti(string authenticate)
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await _client.GetAsync("/Nuvola/centro1")).StatusCode);

        var login = await _client.PostAsJsonAsync(authenticate, new { name = "app", password = "app-password" });
        var token = (await login.Content.ReadFromJsonAsync<Dictionary<string, string>>())["token"];

        var request = new HttpRequestMessage(HttpMethod.Get, "/Nuvola/centro1");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Assert.Equal(HttpStatusCode.OK, (await _client.SendAsync(request)).StatusCode);
    }

    [Fact]
    public async Task Una_password_sbagliata_da_401()
    {
        var login = await _client.PostAsJsonAsync("/Utente/authenticate", new { name = "app", password = "sbagliata" });
        Assert.Equal(HttpStatusCode.Unauthorized, login.StatusCode);
    }
}
