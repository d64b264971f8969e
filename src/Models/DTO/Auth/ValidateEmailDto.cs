/*
 * E-mail entered twice; tests expect differing values to be rejected.
 */
namespace LANLERIOBack.Models.DTO.Auth
{
    public class ValidateEmailDto
    {
        public string email { get; set; } = "";
        public string confirmEmail { get; set; } = "";
    }
}
