/*
 * Multipart form for creating a user: profile fields, an initial password, one role name, names of
 * lines to link and an optional image file; Birthday binds as a DateOnly, such as 1990-05-01.
 */
namespace GalvaTia.Models.DTO.Users
{
    public class PostUserDto
    {
        public string Email { get; set; } = "";
        public string PhoneNumber { get; set; } = "";
        public DateOnly Birthday { get; set; }
        public string Names { get; set; } = "";
        public string LastNames { get; set; } = "";
        public string Password { get; set; } = "";
        public string Role { get; set; } = "";
        public string DefaultEnvironment { get; set; } = "";
        public List<string> Lines { get; set; } = new();
        public IFormFile? Image { get; set; }
    }
}
