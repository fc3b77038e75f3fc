using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using MelveFen.Models.Nexi;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace MelveFen.Tests;

public class NexiTests : IClassFixture<Servizio>
{
    private readonly HttpClient _client;
    private readonly Configuration _conf;

    public NexiTests(Servizio servizio)
    {
        _client = servizio.CreateClient();
        _conf = servizio.Services.GetRequiredService<IOptions<Configuration>>().Value;
    }

    private static string Sha1(string testo) =>
        Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(testo))).ToLowerInvariant();

    private async Task<JsonNode> Avvia(int amountCents)
    {
        var risposta = await _client.PostAsJsonAsync("/api/payments/nexi/start", new { amountCents, idTessera = "t1", impianto = "centro1" });
        return JsonNode.Parse(await risposta.Content.ReadAsStringAsync());
    }

    private async Task<JsonNode> Stato(string codTrans) =>
        JsonNode.Parse(await _client.GetStringAsync($"/api/payments/nexi/status/{codTrans}"));

    private Task<HttpResponseMessage> Notifica(string codTrans, string esito, string importo, string mac = null)
    {
        var campi = new Dictionary<string, string>
        {
            ["codTrans"] = codTrans, ["esito"] = esito, ["importo"] = importo, ["divisa"] = "EUR",
            ["data"] = "20261213", ["orario"] = "120000", ["codAut"] = "A1B2C3",
            ["mac"] = mac ?? Sha1($"codTrans={codTrans}esito={esito}importo={importo}divisa=EURdata=20261213orario=120000codAut=A1B2C3{_conf.MacKey}")
        };
        return _client.PostAsync("/payments/nexi/notify", new FormUrlEncodedContent(campi));
    }

    [Fact]
    public async Task Avvia_un_pagamento_in_attesa()
    {
        var avvio = await Avvia(1250);
        var codTrans = (string)avvio["codTrans"];

        Assert.Matches("^[A-Za-z0-9]{1,30}$", codTrans);
        Assert.Equal($"{_conf.PublicBaseUrl}/payments/nexi/start-page?codTrans={codTrans}", (string)avvio["checkoutUrl"]);
        var stato = await Stato(codTrans);
        Assert.False((bool)stato["paid"]);
        Assert.Equal("PENDING", (string)stato["statusMessage"]);
    }

    [Fact]
    public async Task La_pagina_di_avvio_invia_il_modulo_a_Nexi_con_il_MAC()
    {
        var codTrans = (string)(await Avvia(1250))["codTrans"];

        var html = await _client.GetStringAsync($"/payments/nexi/start-page?codTrans={codTrans}");

        Assert.Contains($"name=\"codTrans\" value=\"{codTrans}\"", html);
        Assert.Contains("name=\"importo\" value=\"1250\"", html);
        Assert.Contains("name=\"divisa\" value=\"EUR\"", html);
        Assert.Contains($"name=\"alias\" value=\"{_conf.Alias}\"", html);
        Assert.Contains($"name=\"urlpost\" value=\"{_conf.PublicBaseUrl}/payments/nexi/notify\"", html);
        Assert.Contains($"name=\"mac\" value=\"{Sha1($"codTrans={codTrans}divisa=EURimporto=1250{_conf.MacKey}")}\"", html);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/payments/nexi/start-page?codTrans=sconosciuto")).StatusCode);
    }

    [Theory]
    [InlineData("OK", true, "OK")]
    [InlineData("KO", false, "KO")]
    public async Task La_notifica_di_Nexi_chiude_il_pagamento(string esito, bool pagato, string messaggio)
    {
        var codTrans = (string)(await Avvia(990))["codTrans"];

        var notifica = await Notifica(codTrans, esito, "990");

        Assert.Equal(HttpStatusCode.OK, notifica.StatusCode);
        var stato = await Stato(codTrans);
        Assert.Equal(pagato, (bool)stato["paid"]);
        Assert.Equal(messaggio, (string)stato["statusMessage"]);
    }

    [Fact]
    public async Task Una_notifica_con_MAC_o_importo_sbagliato_e_rifiutata()
    {
        var codTrans = (string)(await Avvia(990))["codTrans"];

        Assert.Equal(HttpStatusCode.BadRequest, (await Notifica(codTrans, "OK", "990", mac: Sha1("falso"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Notifica(codTrans, "OK", "1")).StatusCode);
        Assert.Equal("PENDING", (string)(await Stato(codTrans))["statusMessage"]);
    }

    [Theory]
    [InlineData("/payments/nexi/result", "Pagamento completato")]
    [InlineData("/payments/nexi/cancel", "Pagamento annullato")]
    public async Task Le_pagine_finali_nominano_il_pagamento(string url, string titolo)
    {
        var html = await _client.GetStringAsync($"{url}?codTrans=ABC123");

        Assert.Contains(titolo, html);
        Assert.Contains("codTrans: ABC123", html);
    }
}
