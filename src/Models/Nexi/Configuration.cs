/*
 * Sealed settings holder whose string properties all default to empty rather than null.
 */
namespace MelveFen.Models.Nexi;
public sealed class Configuration
{
    public string PublicBaseUrl { get; set; } = "";
    public string Alias { get; set; } = "";
    public string MacKey { get; set; } = "";
    public string DispatcherUrl { get; set; } = "";
}
