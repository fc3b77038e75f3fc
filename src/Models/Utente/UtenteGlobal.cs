namespace MelveFen.Models.Utente;
/// <summary>
/// A card in the "globale" database: the centre (impianto) it belongs to and its login.
/// </summary>
public class UtenteGlobal
{
    public string _id { get; set; }
    public string impianto { get; set; }
    public string email { get; set; }
    public string password { get; set; }
}
