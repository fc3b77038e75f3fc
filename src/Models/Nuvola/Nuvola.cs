using Newtonsoft.Json;

namespace MelveFen.Models.Nuvola;
/// <summary>
/// A centre's prepaid cloud credit document (RICARICA or RICARICA_FTF).
/// </summary>
public class Nuvola
{
    [JsonProperty("_id")]
    public string Id { get; set; }
    [JsonProperty("_rev")]
    public string Rev { get; set; }
    public int importo { get; set; }
    public int ricarica { get; set; }
    public string data_caricamento { get; set; }
}
