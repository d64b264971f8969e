/*
 * Login body with user and password, both empty strings by default.
 */
namespace GalvaTia.Data.Dto
{
    public class ValidateCredentialsDto
    {
        public string user { get; set; } = "";
        public string password { get; set; } = "";
    }
}
