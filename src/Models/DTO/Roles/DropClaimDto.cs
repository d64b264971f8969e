/*
 * Names a claim to drop by its role id and value.
 */
namespace GalvaTia.Models.DTO.Roles
{
    public class DropClaimDto
    {
        public string roleId { get; set; } = "";
        public string value { get; set; } = "";
    }
}
