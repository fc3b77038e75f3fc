namespace MelveFen.Models.Ricarica;
/// <summary>
/// A card top-up, stored as a new document in the centre's events database.
/// </summary>
public class Ricarica
{
    public string uid { get; set; }
    public int importo { get; set; }
    public int credito_precedente { get; set; }
    public int credito_nuvola_precedente { get; set; }
    public string walletid { get; set; }
    public string id_rfid { get; set; }
}
