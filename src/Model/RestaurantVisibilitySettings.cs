using System.Collections.Generic;

namespace solbeto.Model
{
    /// <summary>
    /// Which table groups the restaurant view shows, and the group to reopen when remembering is on.
    /// </summary>
    public class RestaurantVisibilitySettings
    {
        public bool isEnabled { get; set; }
        public bool rememberLastSelectedGroup { get; set; }
        public string lastSelectedGroupId { get; set; }
        public List<RestGroupVisibilityItem> groupVisibility { get; set; } = new List<RestGroupVisibilityItem>();
    }

    public class RestGroupVisibilityItem
    {
        public string groupId { get; set; }
        public bool isVisible { get; set; }
    }
}
