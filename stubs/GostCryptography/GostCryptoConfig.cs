// Stand-in for the GostCryptography package (not served here; the CryptoPro CSP under it cannot
// run here): the provider settings that src/ sets. Written from its callers in src/.
namespace GostCryptography.Base
{
    public enum ProviderType
    {
        CryptoPro, CryptoPro_2012_512
    }
}

namespace GostCryptography.Config
{
    using GostCryptography.Base;

    public static class GostCryptoConfig
    {
        public static ProviderType ProviderType { get; set; }
        public static ProviderType ProviderType_2012_512 { get; set; }
    }
}
