namespace MelveFen.Models.Risposta;
/// <summary>
/// Tells whether the request succeeded, with a short message and a description.
/// </summary>
public class Outcome
{
    public bool success { get; set; }
    public string message { get; set; }
    public string description { get; set; }
}
