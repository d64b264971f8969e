/*
 * Identity user extended with name fields, Active and Deleted flags, an optional image URL, a
 * birthday, and audit fields kept as strings, which Program fills with DateTime.Now.ToString().
 * Lines pairs with Line.Users, so EF Core links the two as many-to-many.
 */
using Microsoft.AspNetCore.Identity;

namespace GalvaTia.Models.Domain
{
    public class User : IdentityUser
    {
        public string Names { get; set; } = "";
        public string LastNames { get; set; } = "";
        public bool Active { get; set; }
        public bool Deleted { get; set; }
        public string? UrlImage { get; set; }
        public string DefaultEnvironment { get; set; } = "";
        public DateOnly Birthday { get; set; }
        public string CreatedAt { get; set; } = "";
        public string CreatedBy { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
        public string UpdatedBy { get; set; } = "";
        public string DeletedAt { get; set; } = "";
        public string DeletedBy { get; set; } = "";
        public List<Line> Lines { get; set; } = new();
    }
}
