namespace MelveFen.Models.Ricarica;
/// <summary>
/// A top-up of a centre's cloud, stored as a new document in the centre's events database.
/// </summary>
public class RicaricaNuvola
{
    public string id_rfid { get; set; }
    public int importo { get; set; }
    public int credito_nuvola_precedente { get; set; }
}
