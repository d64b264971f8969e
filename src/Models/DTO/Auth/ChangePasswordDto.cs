/*
 * Password change body: account e-mail, recovery token from the mail, new password.
 */
namespace GalvaTia.Models.DTO.Auth
{
    public class ChangePasswordDto
    {
        public string email { get; set; } = "";
        public string token { get; set; } = "";
        public string password { get; set; } = "";
    }
}
