using Xunit;

namespace MelveFen.Tests;

public class RicaricaTests : IClassFixture<Servizio>
{
    private readonly Servizio _s;

    public RicaricaTests(Servizio servizio)
    {
        _s = servizio;
    }

    [Fact]
    public async Task Ricarica_il_credito_della_tessera_e_scala_la_nuvola()
    {
        var uid = await _s.NuovaTessera(credito: 100);
        var nuvola = (int)(await _s.Documento("centro1_eventi", "RICARICA"))["importo"];

        var risposta = await _s.Chiama(HttpMethod.Post, $"/Ricarica/{uid}/250");

        Assert.True((bool)risposta["outcome"]["success"]);
        var tessera = await _s.Documento("centro1", uid);
        Assert.Equal(350, (int)tessera["credito"]);
        Assert.Equal(250, (int)Assert.Single(tessera["ricariche"].AsArray())["importo"]);
        Assert.Equal(nuvola - 250, (int)(await _s.Documento("centro1_eventi", "RICARICA"))["importo"]);
        var ricarica = Assert.Single(await _s.Documenti("centro1_eventi"), doc => (string)doc["uid"] == uid);
        Assert.Equal(100, (int)ricarica["credito_precedente"]);
        Assert.Equal(nuvola, (int)ricarica["credito_nuvola_precedente"]);
    }

    [Fact]
    public async Task Ricarica_il_wallet_della_tessera_che_ne_ha_uno()
    {
        var uid = await _s.NuovaTessera();
        var walletId = await _s.NuovoWallet(importo: 500);
        await _s.Aggiorna("centro1", "clienti", "update-field", uid, "field=walletId&value=" + walletId);

        var risposta = await _s.Chiama(HttpMethod.Post, $"/Ricarica/{uid}/300");

        Assert.True((bool)risposta["outcome"]["success"]);
        Assert.Equal(800, (int)(await _s.Documento("centro1", walletId))["importo"]);
        Assert.Equal(0, (int)(await _s.Documento("centro1", uid))["credito"]);
    }

    [Fact]
    public async Task Ricariche_insieme_scalano_dalla_nuvola_quanto_danno_alle_tessere()
    {
        var tessere = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => _s.NuovaTessera()));
        var nuvola = (int)(await _s.Documento("centro1_eventi", "RICARICA"))["importo"];

        var risposte = await Task.WhenAll(tessere.Select(uid => _s.Chiama(HttpMethod.Post, $"/Ricarica/{uid}/100")));

        var crediti = (await Task.WhenAll(tessere.Select(uid => _s.Documento("centro1", uid)))).Sum(doc => (int)doc["credito"]);
        Assert.Equal(100 * risposte.Count(r => (bool)r["outcome"]["success"]), crediti);
        Assert.Equal(nuvola - crediti, (int)(await _s.Documento("centro1_eventi", "RICARICA"))["importo"]);
    }

    [Fact]
    public async Task Non_scala_la_nuvola_se_il_wallet_della_tessera_manca()
    {
        var uid = await _s.NuovaTessera();
        await _s.Aggiorna("centro1", "clienti", "update-field", uid, "field=walletId&value=wallet_" + Guid.NewGuid().ToString("N"));
        var nuvola = (int)(await _s.Documento("centro1_eventi", "RICARICA"))["importo"];

        var risposta = await _s.Chiama(HttpMethod.Post, $"/Ricarica/{uid}/300");

        Assert.False((bool)risposta["outcome"]["success"]);
        Assert.Equal(nuvola, (int)(await _s.Documento("centro1_eventi", "RICARICA"))["importo"]);
    }

    [Fact]
    public async Task Rifiuta_un_importo_negativo()
    {
        var uid = await _s.NuovaTessera(credito: 100);

        var risposta = await _s.Chiama(HttpMethod.Post, $"/Ricarica/{uid}/-50");

        Assert.False((bool)risposta["outcome"]["success"]);
        Assert.Equal(100, (int)(await _s.Documento("centro1", uid))["credito"]);
    }
}
