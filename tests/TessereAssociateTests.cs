using Xunit;

namespace MelveFen.Tests;

public class TessereAssociateTests : IClassFixture<Servizio>
{
    private readonly Servizio _s;

    public TessereAssociateTests(Servizio servizio)
    {
        _s = servizio;
    }

    [Fact]
    public async Task Associa_e_rimuove_una_tessera_slave()
    {
        var master = await _s.NuovaTessera(credito: 200);
        var slave = await _s.NuovaTessera(credito: 150);

        var associa = await _s.Chiama(HttpMethod.Post, $"/UtenteGlobale/{master}/{slave}/centro1");

        Assert.True((bool)associa["outcome"]["success"]);
        var letta = await _s.Chiama(HttpMethod.Get, $"/UtenteGlobale/{master}");
        Assert.Equal(350, (int)letta["data"]["credito"]);
        Assert.Equal(slave, (string)Assert.Single(letta["data"]["tessere_slave"].AsArray())["uid"]);
        Assert.Equal(0, (int)(await _s.Documento("centro1", slave))["credito"]);

        Assert.False((bool)(await _s.Chiama(HttpMethod.Delete, $"/UtenteGlobale/{master}/{master}/centro1"))["outcome"]["success"]);

        var rimuovi = await _s.Chiama(HttpMethod.Delete, $"/UtenteGlobale/{master}/{slave}/centro1");

        Assert.True((bool)rimuovi["outcome"]["success"]);
        Assert.Equal("", (string)(await _s.Documento("centro1", slave))["walletId"]);
        var wallet = await _s.Documento("centro1", (string)letta["data"]["walletId"]);
        Assert.Equal(1, (int)wallet["ntessere_associate"]);
    }
}
