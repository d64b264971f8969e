/*
 * One claim to add: target role id, claim type and value.
 */
namespace GalvaTia.Models.DTO.Roles
{
    public class PostClaimDto
    {
        public string roleId { get; set; } = "";
        public string type { get; set; } = "";
        public string value { get; set; } = "";
    }
}
