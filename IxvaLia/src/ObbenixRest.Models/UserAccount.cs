namespace ObbenixRest.Models
{
    public class UserAccount
    {
        public string userName { get; set; }
        public string fullName { get; set; }
        public string email { get; set; }
        public string groupName { get; set; }
        public string localization { get; set; }
    }
}
