namespace MelveFen.Models.Utente;
/// <summary>
/// A card that shares the wallet of a master card.
/// </summary>
public class TesseraSlave
{
    public TesseraSlave(string uid, string nome, string cognome)
    {
        this.uid = uid;
        this.nome = nome;
        this.cognome = cognome;
    }

    public string uid { get; set; }
    public string nome { get; set; }
    public string cognome { get; set; }
}
