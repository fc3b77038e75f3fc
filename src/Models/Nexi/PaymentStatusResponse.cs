/*
 * Immutable record holding CodTrans, a paid flag and status message.
 */
namespace MelveFen.Models.Nexi;
public sealed record PaymentStatusResponse(string CodTrans, bool Paid, string StatusMessage);
