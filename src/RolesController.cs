/*
 * Exposes HTTP endpoints for listing, reading, renaming, creating and deleting Identity roles,
 * backed mainly by RoleManager with UserManager for memberships. Creation is the longest path: it
 * validates the request, creates the role, reloads it by name, adds each listed user, then adds
 * each claim. A failure along that path deletes the new role before returning an error. Deletion
 * goes straight through DataContext instead of RoleManager.
 */
using GalvaTia.Data;
using GalvaTia.Models.Domain;
using GalvaTia.Models.DTO.Roles;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using System.Security.Claims;

namespace GalvaTia.Controllers
{
    /// <summary>
    /// The [controller] token resolves to "Roles", so every action sits under api/Roles, and the
    /// class-level Authorize applies to each action.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class RolesController : ControllerBase
    {
        /// <summary>
        /// Only DeleteRole uses the context; the other actions go through the Identity managers.
        /// </summary>
        private readonly DataContext _context;
        private readonly UserManager<User> _userManager;
        private readonly RoleManager<IdentityRole> _roleManager;

        public RolesController(DataContext context, RoleManager<IdentityRole> roleManager, UserManager<User> userManager)
        {
            _userManager = userManager;
            _context = context;
            _roleManager = roleManager;
        }


        [HttpGet]
        public async Task<ActionResult<IEnumerable<Role>>> GetRoles()
        {
            // Returns IdentityRole entities as stored, including normalized name and concurrency
            // stamp.
            var roles = _roleManager.Roles.ToList();

            return Ok(roles);
        }


        [HttpGet("{id}")]
        public async Task<ActionResult<Role>> GetRole(Guid id)
        {
            // Because ApiController is applied, an id that does not bind as a Guid yields an
            // automatic 400 before this line runs.
            var role = await _roleManager.FindByIdAsync(id.ToString());

            if (role == null)
            {
                return NotFound();
            }

            return Ok(role);
        }

        [HttpPut("{id}/{name}")]
        public async Task<IActionResult> PutRole(string id, string name)
        {
            // Only letters and digits pass, so "Admin2" is accepted but "Site Admin" is rejected
            // for its space.
            if (name == null || name == "" || !name.All(char.IsLetterOrDigit))
            {
                return BadRequest("Invalid name");
            }
            var oldRole = await _roleManager.FindByIdAsync(id);
            if (oldRole != null)
            {
                // The normalized name is set to the lowercased input here rather than left to the
                // manager.
                oldRole.NormalizedName = name.ToLowerInvariant();
                oldRole.Name = name;
                // Replaces the stamp with the current local time as text.
                oldRole.ConcurrencyStamp = DateTime.Now.ToString();
                try
                {
                    var result = await _roleManager.UpdateAsync(oldRole);
                    if (result.Succeeded)
                        return Ok(oldRole);
                    else
                        return BadRequest(result.Errors);
                }
                catch (Exception ex)
                {
                    return BadRequest(ex.Message);
                }
            }
            // An unknown id yields 204 with nothing changed.
            return NoContent();
        }

        [HttpPost]
        public async Task<ActionResult<string>> PostRole(PostRoleDto postRoleDto)
        {
            // All three of name, claims and users must be present; one combined 400 reports which
            // are missing.
            if (string.IsNullOrEmpty(postRoleDto.RoleName) || postRoleDto.RoleClaims.IsNullOrEmpty() || postRoleDto.Users.IsNullOrEmpty())
            {
                // For example, an empty name and empty users with claims present give "Invalid
                // request - empty values@Name & @Users ".
                var nameStr = string.IsNullOrEmpty(postRoleDto.RoleName) ? "@Name & " : "";
                var claimStr = postRoleDto.RoleClaims.IsNullOrEmpty() ? " @Claims & " : "";
                var userStr = postRoleDto.Users.IsNullOrEmpty() ? "@Users " : "";
                return BadRequest("Invalid request - empty values" + nameStr + claimStr + userStr);
            }
            // Letters and whitespace only, so "Site Admin" passes here while "Admin2" fails, the
            // reverse of PutRole's rule.
            if (!postRoleDto.RoleName.All(x => char.IsLetter(x) || char.IsWhiteSpace(x)))
            {
                return BadRequest("Invalid name");
            }
            var roleExist = await _roleManager.RoleExistsAsync(postRoleDto.RoleName);
            if (roleExist)
            {

                return BadRequest("Role already exists");
            }
            try
            {
                var roleRes = await _roleManager.CreateAsync(new IdentityRole(postRoleDto.RoleName));
                if (roleRes.Succeeded)
                {
                    // Reloads the stored role so its id is available for the membership and claim
                    // calls that follow.
                    var role = await _roleManager.FindByNameAsync(postRoleDto.RoleName);
                    if (role == null)
                    {
                        return NotFound("Role not found");
                    }
                    // A missing user or failed membership deletes the role and stops at that user;
                    // later users are not processed.
                    foreach (var userId in postRoleDto.Users)
                    {
                        var user = await _userManager.FindByIdAsync(userId);
                        if (user == null)
                        {
                            await _roleManager.DeleteAsync(role);
                            return NotFound("User not found");
                        }
                        var userRes = await _userManager.AddToRoleAsync(user, postRoleDto.RoleName);
                        if (!userRes.Succeeded)
                        {
                            await _roleManager.DeleteAsync(role);
                            return BadRequest(userRes.Errors);
                        }
                    }
                    foreach (var claim in postRoleDto.RoleClaims)
                    {
                        // Claims are re-read on every iteration, so a type/value pair repeated
                        // within the same request is caught as a duplicate on its second
                        // occurrence.
                        var claimExists = await _roleManager.GetClaimsAsync(role);
                        if (claimExists != null && claimExists.Count > 0)
                        {
                            var pClaim = claimExists.FirstOrDefault(x => x.Value == claim.value && x.Type == claim.type);
                            if (pClaim != null)
                            {
                                await _roleManager.DeleteAsync(role);
                                return BadRequest("Claim already exists");
                            }
                        }
                        // Claim type and value come straight from the request entry.
                        var claimResult = await _roleManager.AddClaimAsync(role, new Claim(claim.type, claim.value));
                        if (!claimResult.Succeeded)
                        {
                            // On a failed claim add, the role is deleted first, then removal is
                            // attempted for each listed user's membership and each requested
                            // claim.
                            await _roleManager.DeleteAsync(role);
                            foreach (var userId in postRoleDto.Users)
                            {
                                await _userManager.RemoveFromRoleAsync(await _userManager.FindByIdAsync(userId), postRoleDto.RoleName);
                            }
                            foreach (var p_claim in postRoleDto.RoleClaims)
                            {
                                await _roleManager.RemoveClaimAsync(role, new Claim(p_claim.type, p_claim.value));
                            }
                            return BadRequest(claimResult.Errors);
                        }
                    }
                    // The response echoes the request values; it does not include the new role's
                    // id.
                    return Ok(new PostRoleDto()
                    {
                        RoleClaims = postRoleDto.RoleClaims,
                        RoleName = postRoleDto.RoleName,
                        Users = postRoleDto.Users
                    });
                }
                return BadRequest(roleRes.Errors);

            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);

            }


        }


        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteRole(string id)
        {
            // FindAsync looks up by primary key, which for IdentityRole is the string id.
            var role = await _context.Roles.FindAsync(id);
            if (role == null)
            {
                return NotFound();
            }
            _context.Roles.Remove(role);
            // Removal takes effect only when SaveChangesAsync commits it.
            await _context.SaveChangesAsync();

            return NoContent();
        }

        private bool RoleExists(int id)
        {
            return false;
        }
    }
}
