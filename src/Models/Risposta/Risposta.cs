namespace MelveFen.Models.Risposta;
/// <summary>
/// Every answer of the API: the outcome of the request and the data it returns, if any.
/// </summary>
public class Risposta
{
    public Outcome outcome { get; set; } = new Outcome();
    public object data { get; set; }
}
