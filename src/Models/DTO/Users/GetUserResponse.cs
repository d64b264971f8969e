/*
 * Flattened user view returned by the API, with dates as strings, Role as one role name and Lines
 * as line names, possibly null. Tests read it camel-cased, such as userId and urlImage, and find
 * UrlImage holding a base64 data URL.
 */
namespace GalvaTia.Models.DTO.Users
{
    public class GetUserResponse
    {
        public string UserId { get; set; } = "";
        public string Email { get; set; } = "";
        public string Names { get; set; } = "";
        public string LastNames { get; set; } = "";
        public string PhoneNumber { get; set; } = "";
        public string Birthday { get; set; } = "";
        public string DefaultEnvironment { get; set; } = "";
        public string Role { get; set; } = "";
        public bool Deleted { get; set; }
        public bool Active { get; set; }
        public string UrlImage { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
        public List<string>? Lines { get; set; }
    }
}
