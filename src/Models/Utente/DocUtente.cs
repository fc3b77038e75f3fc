using Newtonsoft.Json;

namespace MelveFen.Models.Utente;
/// <summary>
/// A card user's document in a centre's database, as read and written back whole.
/// </summary>
public class DocUtente
{
    [JsonProperty("_id")]
    public string Id { get; set; }
    [JsonProperty("_rev")]
    public string Rev { get; set; }
    public string num { get; set; }
    public string nome { get; set; }
    public string cognome { get; set; }
    public string nascita { get; set; }
    public string indirizzo { get; set; }
    public string paese { get; set; }
    public string cap { get; set; }
    public string cf { get; set; }
    public int black { get; set; }
    public int credito { get; set; }
    public string walletId { get; set; }
    public string gruppo { get; set; }
    public string nome_gruppo { get; set; }
    public string gratis { get; set; }
    public List<RicaricaSemplice> ricariche { get; set; }
    public DateTime EnrolledOn { get; set; }
    public DateTime UpdatedOn { get; set; }
}
