using Newtonsoft.Json;

namespace MelveFen.Models.Utente;
/// <summary>
/// A wallet as read, written back whole with its revision.
/// </summary>
public class WalletUpdate
{
    [JsonProperty("_id")]
    public string Id { get; set; }
    [JsonProperty("_rev")]
    public string Rev { get; set; }
    public int ntessere_associate { get; set; }
    public int importo { get; set; }
    public DateTime CreatedOn { get; set; }
    public DateTime UpdatedOn { get; set; }
}
