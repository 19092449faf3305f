using Realms;

namespace solbeto.Model
{
    /// <summary>
    /// One flag per weekday; a day is active when its flag is true.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class DayActive : RealmObject
    {
        public bool fri { get; set; }
        public bool mon { get; set; }
        public bool sat { get; set; }
        public bool sun { get; set; }
        public bool thu { get; set; }
        public bool tue { get; set; }
        public bool wed { get; set; }
    }
}
