namespace MelveFen.Models.Nexi;
/// <summary>
/// A payment order as started, keyed by CodTrans; Status moves on when Nexi notifies the outcome.
/// </summary>
public sealed record PaymentOrderRecord(string CodTrans, int AmountCents, string Divisa, string Status, string? IdTessera, string? Impianto);
