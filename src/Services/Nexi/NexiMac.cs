using System.Security.Cryptography;
using System.Text;

namespace MelveFen.Services.Nexi
{
    /// <summary>
    /// MACs of Nexi's "codice base" API: lowercase hex SHA-1 of the named fields followed by the MAC key.
    /// </summary>
    public static class NexiMac
    {
        public static string ComputeStartMac(string codTrans, string divisa, int importo, string macKey)
        {
            return Sha1Hex("codTrans=" + codTrans + "divisa=" + divisa + "importo=" + importo + macKey);
        }

        public static string ComputeOutcomeMac(string codTrans, string esito, string divisa, string importo, string data, string orario, string codAut, string macKey)
        {
            return Sha1Hex("codTrans=" + codTrans + "esito=" + esito + "importo=" + importo + "divisa=" + divisa
                + "data=" + data + "orario=" + orario + "codAut=" + codAut + macKey);
        }

        public static bool ConstantTimeEquals(string a, string b)
        {
            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a ?? ""), Encoding.UTF8.GetBytes(b ?? ""));
        }

        private static string Sha1Hex(string text)
        {
            return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }
    }
}
