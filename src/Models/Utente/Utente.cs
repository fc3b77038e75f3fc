namespace MelveFen.Models.Utente;
/// <summary>
/// A card user in a centre's database; impianto, email and password come from the "globale" database.
/// </summary>
public class Utente
{
    public string _id { get; set; }
    public string impianto { get; set; }
    public string email { get; set; }
    public string password { get; set; }
    public string nome { get; set; }
    public string cognome { get; set; }
    public string cf { get; set; }
    public int credito { get; set; }
    public string walletId { get; set; }
    public int? isMaster { get; set; }
    public List<TesseraSlave> tessere_slave { get; set; } = new List<TesseraSlave>();
    public DateTime EnrolledOn { get; set; }
}
