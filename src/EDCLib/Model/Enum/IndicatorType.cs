/*
 * Message indicator kinds, numbered explicitly from 0 through 2, with Request as the default.
 */
namespace solbeto.EDCLib.Model.Enum
{
    public enum IndicatorType
    {
        Request = 0,
        Response = 1,
        NotRequireMessage = 2
    }
}
