/*
 * Two message states numbered 0 and 1, where LastMessage is the enum's default value.
 */
namespace solbeto.EDCLib.Model.Enum
{
    public enum MoreIndicatorType
    {
        LastMessage = 0,
        MoreMessage = 1
    }
}
