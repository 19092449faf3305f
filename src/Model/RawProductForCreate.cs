using System.Collections.Generic;

namespace solbeto.Model
{
    public class RawProductForCreate
    {
        /// <summary>
        /// Both lists start null; callers assign them before use.
        /// </summary>
        public List<Category> category { get; set; }
        public List<Unit> unit { get; set; }
    }
}
