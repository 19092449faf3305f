/*
 * EDC device models, numbered from 1 upward, so the enum's default value 0 names no model.
 */
namespace solbeto.EDCLib.Model.Enum
{
    public enum EDCModelType
    {
        DIGIO_A80 = 1,
        CASTLES_V3 = 2,
        APOS_A8 = 3,
        A80_WIFI = 4,
        A920PRO_WIFI = 5,
        BEAM_BOLT_PLUS = 6,
        NEW_9830 = 7,
        SUNMI_P3 = 8,
        BPS_A80 = 9,
    }
}
