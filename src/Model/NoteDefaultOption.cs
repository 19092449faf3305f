namespace solbeto.Model
{
    public class NoteDefaultOption
    {
        /// <summary>
        /// Id is an int, so it is 0 until set.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
