/*
 * Immutable request record: amount in cents, plus nullable IdTessera and Impianto.
 */
using System.ComponentModel.DataAnnotations;

namespace MelveFen.Models.Nexi;
public sealed record CreateCodiceBaseStartRequest(int AmountCents, string? IdTessera, string? Impianto);
