/*
 * Contract for an activity entry with version, interactive flag and activity text.
 */
namespace solbeto.Model
{
    public interface ISolveNorhowActivity
    {
        int version { get; set; }
        bool interactive { get; set; }
        string activity { get; set; }
    }
}
