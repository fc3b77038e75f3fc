namespace MelveFen.Models.Utente;
/// <summary>
/// A top-up recorded in a card's list of ricariche: amount in cents, when and where.
/// </summary>
public class RicaricaSemplice
{
    public RicaricaSemplice(int importo, string dataora, string dove)
    {
        this.importo = importo;
        this.dataora = dataora;
        this.dove = dove;
    }

    public int importo { get; set; }
    public string dataora { get; set; }
    public string dove { get; set; }
}
