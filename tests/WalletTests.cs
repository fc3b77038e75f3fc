/*
 * Integration tests drive the wallet HTTP API and check that a card's credit moves into a wallet's
 * amount, leaving the card at zero, while wallet card counts stay consistent. Each test creates
 * its own cards and wallets through the fixture and calls the routes. It then reads the stored
 * documents under "centro1" and checks totals, including when the calls run concurrently.
 */
using Xunit;

namespace MelveFen.Tests;

/// <summary>
/// IClassFixture gives every test in this class one shared Servizio instance, so documents from
/// other tests stay in "centro1"; later queries filter by the test's own ids.
/// </summary>
public class WalletTests : IClassFixture<Servizio>
{
    private readonly Servizio _s;

    public WalletTests(Servizio servizio)
    {
        _s = servizio;
    }

    [Fact]
    public async Task Genera_un_wallet_con_il_credito_della_tessera_una_volta_sola()
    {
        var uid = await _s.NuovaTessera(credito: 400);

        var risposta = await _s.Chiama(HttpMethod.Put, $"/GeneraWallet/{uid}/centro1/");

        Assert.True((bool)risposta["outcome"]["success"]);
        var tessera = await _s.Documento("centro1", uid);
        Assert.Equal(0, (int)tessera["credito"]);
        // The stored walletId has a "wallet_" prefix but the route takes the bare id, so the slice
        // drops those seven characters, e.g. "wallet_abc" becomes "abc".
        var wallet = await _s.Chiama(HttpMethod.Get, $"/Wallet/{((string)tessera["walletId"])["wallet_".Length..]}/centro1");
        Assert.Equal("400", (string)wallet["data"]["Importo"]);
        Assert.Equal("1", (string)wallet["data"]["Num_Tessere_Associate"]);

        // Generating a wallet again for the same card is expected to fail.
        var ancora = await _s.Chiama(HttpMethod.Put, $"/GeneraWallet/{uid}/centro1/");
        Assert.False((bool)ancora["outcome"]["success"]);
    }

    [Fact]
    public async Task Legge_e_ricarica_un_wallet()
    {
        var walletId = await _s.NuovoWallet(importo: 100);
        var id = walletId["wallet_".Length..];

        Assert.Equal("100", (string)(await _s.Chiama(HttpMethod.Get, $"/Wallet/{id}/centro1"))["data"]["Importo"]);
        // Recharging adds to the current amount: 100 plus 250 gives the 350 checked below.
        var ricarica = await _s.Chiama(HttpMethod.Put, $"/Wallet/{id}/250?CenterId=centro1");

        Assert.True((bool)ricarica["outcome"]["success"]);
        Assert.Equal(350, (int)(await _s.Documento("centro1", walletId))["importo"]);
        // An unknown id comes back with success false in the response body.
        Assert.False((bool)(await _s.Chiama(HttpMethod.Get, "/Wallet/assente/centro1"))["outcome"]["success"]);
    }

    [Fact]
    public async Task Associa_una_tessera_a_un_wallet_esistente()
    {
        var walletId = await _s.NuovoWallet(importo: 100);
        var uid = await _s.NuovaTessera(credito: 50);

        var risposta = await _s.Chiama(HttpMethod.Put, $"/AssociaUIDWallet/{uid}/centro1/{walletId["wallet_".Length..]}");

        Assert.True((bool)risposta["outcome"]["success"]);
        var wallet = await _s.Documento("centro1", walletId);
        // 100 plus the card's 50 gives 150; a count of 2 after one association means the new
        // wallet already counts one card.
        Assert.Equal(150, (int)wallet["importo"]);
        Assert.Equal(2, (int)wallet["ntessere_associate"]);
        var tessera = await _s.Documento("centro1", uid);
        Assert.Equal(walletId, (string)tessera["walletId"]);
        Assert.Equal(0, (int)tessera["credito"]);
    }

    [Fact]
    public async Task Tessere_associate_insieme_allo_stesso_wallet_non_perdono_credito()
    {
        var walletId = await _s.NuovoWallet(importo: 100);
        var tessere = await Task.WhenAll(Enumerable.Range(0, 3).Select(_ => _s.NuovaTessera(credito: 50)));

        // Three associations to one wallet run at once, so lost updates would break the totals
        // below.
        await Task.WhenAll(tessere.Select(uid => _s.Chiama(HttpMethod.Put, $"/AssociaUIDWallet/{uid}/centro1/{walletId["wallet_".Length..]}")));

        var docs = (await _s.Documenti("centro1")).Where(doc => tessere.Contains((string)doc["_id"]) || (string)doc["_id"] == walletId).ToList();
        // Money is conserved whichever calls won: 100 + 3 × 50 = 250. Wallet documents hold
        // "importo"; card documents lack it, so the nullable cast falls back to "credito".
        Assert.Equal(250, docs.Sum(doc => (int?)doc["importo"] ?? (int)doc["credito"]));
        // The stored count must match 1 plus the cards whose walletId actually points at this
        // wallet.
        Assert.Equal(1 + docs.Count(doc => (string)doc["walletId"] == walletId), (int)docs.Single(doc => (string)doc["_id"] == walletId)["ntessere_associate"]);
    }

    [Theory]
    [InlineData("/Utente/{0}/{1}/centro1")]
    [InlineData("/UtenteGlobale/{0}/{1}/centro1")]
    [InlineData("/UtenteCard/{0}/{1}")]
    public async Task Sposta_una_tessera_da_un_wallet_a_un_altro(string url)
    {
        var primo = Guid.NewGuid().ToString("N");
        var secondo = Guid.NewGuid().ToString("N");
        var a = await _s.NuovaTessera(credito: 500);
        var b = await _s.NuovaTessera(credito: 300);

        var nuovo = await _s.Chiama(HttpMethod.Get, string.Format(url, a, primo));
        Assert.True((bool)nuovo["outcome"]["success"]);
        Assert.Equal("wallet_" + primo, (string)nuovo["data"]["walletId"]);

        // The second card joins the wallet created by the first: 500 + 300 = 800.
        var esistente = await _s.Chiama(HttpMethod.Get, string.Format(url, b, primo));
        Assert.True((bool)esistente["outcome"]["success"]);
        var wallet = await _s.Documento("centro1", "wallet_" + primo);
        Assert.Equal(800, (int)wallet["importo"]);
        Assert.Equal(2, (int)wallet["ntessere_associate"]);

        // Moving a card into the wallet it already belongs to fails.
        Assert.False((bool)(await _s.Chiama(HttpMethod.Get, string.Format(url, b, primo)))["outcome"]["success"]);

        // Moving it elsewhere creates the new wallet and lowers the old wallet's count to 1.
        Assert.True((bool)(await _s.Chiama(HttpMethod.Get, string.Format(url, b, secondo)))["outcome"]["success"]);
        Assert.Equal(1, (int)(await _s.Documento("centro1", "wallet_" + primo))["ntessere_associate"]);
        Assert.Equal("wallet_" + secondo, (string)(await _s.Documento("centro1", b))["walletId"]);
    }

    [Theory]
    [InlineData("/Utente/{0}/{1}/centro1")]
    [InlineData("/UtenteGlobale/{0}/{1}/centro1")]
    [InlineData("/UtenteCard/{0}/{1}")]
    public async Task Una_tessera_spostata_in_piu_wallet_insieme_non_raddoppia_il_credito(string url)
    {
        var uid = await _s.NuovaTessera(credito: 500);
        var esistente = await _s.NuovoWallet(importo: 100);
        var wallets = new[] { "wallet_" + Guid.NewGuid().ToString("N"), "wallet_" + Guid.NewGuid().ToString("N"), esistente };

        // One card is moved concurrently into two new wallets and one existing wallet.
        await Task.WhenAll(wallets.Select(w => _s.Chiama(HttpMethod.Get, string.Format(url, uid, w["wallet_".Length..]))));

        var docs = (await _s.Documenti("centro1")).Where(doc => wallets.Contains((string)doc["_id"])).ToList();
        // Total value across the three wallets plus the card's remaining credit must stay 500 +
        // 100 = 600.
        Assert.Equal(600, docs.Sum(doc => (int)doc["importo"]) + (int)(await _s.Documento("centro1", uid))["credito"]);
        // A sum of 2 is the existing wallet's starting card plus the moved card counted once.
        Assert.Equal(2, docs.Sum(doc => (int)doc["ntessere_associate"]));
    }
}
