/*
 * Payment providers numbered from 1, so the default value 0 matches no member.
 */
namespace solbeto.EDCLib.Model.Enum
{

    public enum ProviderType
    {
        KBANK = 1,
        KTC = 2,
        BEAM = 3
    }
}
