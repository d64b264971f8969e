/*
 * New role request: its name, claims to attach, and ids of users to assign.
 */
namespace GalvaTia.Models.DTO.Roles
{
    public class PostRoleDto
    {
        public string RoleName { get; set; } = "";
        public List<PostClaimDto> RoleClaims { get; set; } = new();
        public List<string> Users { get; set; } = new();
    }
}
