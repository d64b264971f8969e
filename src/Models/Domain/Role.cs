/*
 * Identity role subclass that adds no members to IdentityRole.
 */
using Microsoft.AspNetCore.Identity;

namespace GalvaTia.Models.Domain
{
    public class Role : IdentityRole
    {
    }
}
