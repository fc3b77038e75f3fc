using Newtonsoft.Json;

namespace MelveFen.Models.Utente;
/// <summary>
/// A wallet shared by one or more cards; without a revision, posting it creates a new document.
/// </summary>
public class Wallet
{
    [JsonProperty("_id")]
    public string Id { get; set; }
    [JsonProperty("_rev", NullValueHandling = NullValueHandling.Ignore)]
    public string Rev { get; set; }
    public int ntessere_associate { get; set; }
    public int importo { get; set; }
    public DateTime CreatedOn { get; set; }
    public DateTime UpdatedOn { get; set; }
}
