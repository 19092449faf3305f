using System.Collections.Generic;

namespace solbeto.Model
{
    /// <summary>
    /// A staff record as the server returns it for switching branch: the shops the staff may open.
    /// </summary>
    public class StaffForChangeBranch
    {
        public List<Shop> myshop { get; set; }
    }
}
