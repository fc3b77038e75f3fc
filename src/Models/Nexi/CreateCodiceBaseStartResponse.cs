/*
 * Immutable record pairing CodTrans with a checkout URL string.
 */
namespace MelveFen.Models.Nexi;

public sealed record CreateCodiceBaseStartResponse(string CodTrans, string CheckoutUrl);
