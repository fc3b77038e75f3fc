using Xunit;

namespace MelveFen.Tests;

public class NuvolaTests : IClassFixture<Servizio>
{
    private readonly Servizio _s;

    public NuvolaTests(Servizio servizio)
    {
        _s = servizio;
    }

    [Fact]
    public async Task Ricarica_la_nuvola_e_ne_verifica_il_credito()
    {
        var prima = (int)(await _s.Chiama(HttpMethod.Get, "/Nuvola/centro1"))["data"]["importo"];

        var ricarica = await _s.Chiama(HttpMethod.Put, "/Nuvola/centro1/10000");

        Assert.True((bool)ricarica["outcome"]["success"]);
        var letta = await _s.Chiama(HttpMethod.Get, "/Nuvola/centro1");
        Assert.Equal(prima + 10000, (int)letta["data"]["importo"]);
        Assert.Contains(await _s.Documenti("centro1_eventi"), doc => (string)doc["id_rfid"] == "API" && (int?)doc["credito_nuvola_precedente"] == prima);
        Assert.True((bool)(await _s.Chiama(HttpMethod.Get, $"/Nuvola/centro1/{prima + 9999}"))["outcome"]["success"]);
        Assert.False((bool)(await _s.Chiama(HttpMethod.Get, $"/Nuvola/centro1/{prima + 10000}"))["outcome"]["success"]);
    }

    [Fact]
    public async Task Ricarica_la_nuvola_FTF()
    {
        var prima = (int)(await _s.Chiama(HttpMethod.Get, "/NuvolaFTF/centro1"))["data"]["importo"];

        var ricarica = await _s.Chiama(HttpMethod.Put, "/NuvolaFTF/centro1/700");

        Assert.True((bool)ricarica["outcome"]["success"]);
        Assert.Equal(prima + 700, (int)(await _s.Chiama(HttpMethod.Get, "/NuvolaFTF/centro1"))["data"]["importo"]);
        Assert.Equal(prima + 700, (int)(await _s.Documento("centro1_eventi", "RICARICA_FTF"))["ricarica"]);
    }
}
