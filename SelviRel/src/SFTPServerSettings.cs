namespace SelviRel
{
    /// <summary>
    /// SFTP settings: the private key (base64 of its password-protected PEM text) and that password.
    /// </summary>
    public class SFTPServerSettings
    {
        public string KeyContent { get; set; }
        public string KeyPassword { get; set; }
    }
}
