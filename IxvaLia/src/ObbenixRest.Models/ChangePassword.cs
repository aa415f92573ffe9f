namespace ObbenixRest.Models
{
    public class ChangePassword
    {
        public string currentPassword { get; set; }
        public string newPassword { get; set; }
    }
}
