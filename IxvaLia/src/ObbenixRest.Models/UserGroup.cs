using System.Collections.Generic;

namespace ObbenixRest.Models
{
    /// <summary>
    /// A user group; permissions is filled only in the details of one group.
    /// </summary>
    public class UserGroup
    {
        public string name { get; set; }
        public string description { get; set; }
        public List<string> permissions { get; set; }
    }
}
