/*
 * Exposes HTTP endpoints, all of which require an authenticated caller, that read and change the
 * claims attached to Identity roles. Reads go through UserManager to find a user's role names and
 * through RoleManager to fetch each role's claims. The full claim list and the drop operation
 * query the DataContext's RoleClaims table directly. Adding claims calls RoleManager.AddClaimAsync
 * once per item. Dropping a claim does not delete its row: the row is reassigned to the role named
 * "No Asignado" and saved. Batch endpoints handle items in order and return at the first failing
 * item, so changes made for earlier items stay applied.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using GalvaTia.Data;
using GalvaTia.Models.Domain;
using Microsoft.EntityFrameworkCore;
using GalvaTia.Models.DTO.Roles;


namespace GalvaTia.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class ClaimsController : ControllerBase
    {
        /// <summary>
        /// Used where the endpoints query the RoleClaims and Roles tables directly instead of going
        /// through the Identity managers.
        /// </summary>
        private readonly DataContext _context;
        private readonly RoleManager<IdentityRole> _roleManager;
        private readonly ILogger<ClaimsController> _logger;
        private readonly UserManager<User> _userManager;

        public ClaimsController(DataContext context, RoleManager<IdentityRole> roleManager, ILogger<ClaimsController> logger, UserManager<User> userManager)
        {
            _logger = logger;
            _context = context;
            _roleManager = roleManager;
            _userManager = userManager;
        }

        // GET: api/Claims
        [HttpGet]
        [Authorize]
        public async Task<ActionResult<IEnumerable<Claim>>> GetClaims()
        {
            _logger.LogInformation("Claims requested by " + User.Identity!.Name);
            // Loads every row of the role-claims table across all roles; an empty table yields 404
            // rather than an empty list.
            var claims = await _context.RoleClaims.ToListAsync();

            if (claims is null || claims.Count() < 1)
            {
                return NotFound();
            }

            return Ok(claims);
        }

        // GET: api/Claims/Menu/{userId}
        [HttpGet("Menu/{userId}")]
        [Authorize]
        public async Task<ActionResult<IEnumerable<string>>> GetMenu(Guid userId)
        {
            _logger.LogInformation("Menu requested by " + User.Identity!.Name);
            var user = await _userManager.FindByIdAsync(userId.ToString());

            if (user is null)
            {
                return NotFound("User not found");
            }
            var roles = await _userManager.GetRolesAsync(user);

            if (roles is null)
            {
                return NotFound("Roles not found");
            }
            var claims = new List<string>();
            // Menu entries come from every role the user holds. Only claims whose Type is exactly
            // "Menu" (a case-sensitive comparison) are kept, and only their values are returned.
            foreach (var role in roles)
            {
                // Roles are looked up by name because GetRolesAsync returns role names, not ids.
                var claimsRole = await _roleManager.GetClaimsAsync(await _roleManager.FindByNameAsync(role!));
                if (claimsRole != null)
                {
                    var menuClaims = claimsRole.Where(x => x.Type == "Menu");
                    if (menuClaims != null)
                    {
                        claims.AddRange(menuClaims.Select(x => x.Value));
                    }
                }
            }

            // A user with roles but no Menu claims gets 404 rather than an empty list.
            if (claims is null || claims.Count() < 1)
            {
                return NotFound("Claims not found");
            }
            // Distinct drops values granted by more than one role. For example, roles holding the
            // Menu values {Users, Reports} and {Reports} produce a result with two entries.
            claims = claims.Distinct().ToList();

            return Ok(claims);
        }

        // GET: api/Claims/GetByUser/{userId}
        [HttpGet("GetByUser/{userId}")]
        [Authorize]
        public async Task<ActionResult<IEnumerable<Claim>>> GetAllClaimsByUser(Guid userId)
        {
            var user = await _userManager.FindByIdAsync(userId.ToString());

            if (user is null)
            {
                return NotFound("User not found");
            }

            var roles = await _userManager.GetRolesAsync(user);

            if (roles is null)
            {
                return NotFound("Role not found");
            }
            // Unlike GetMenu, claims of every type are returned and duplicates across roles are
            // kept. A user with no roles, or whose roles have no claims, gets 200 with an empty
            // list.
            var claims = new List<Claim>();
            foreach (var role in roles)
            {
                var claimsRole = await _roleManager.GetClaimsAsync(await _roleManager.FindByNameAsync(role!));
                if (claimsRole != null)
                {
                    claims.AddRange(claimsRole);
                }
            }


            return Ok(claims);
        }

        // POST: api/Claims
        [HttpPost]
        [Authorize]
        public async Task<ActionResult> PostClaim(IEnumerable<PostClaimDto> claims)
        {
            try
            {
                // An empty or null list is rejected before any role is touched.
                if (claims == null || claims.Count() < 1)
                {
                    return BadRequest("Claim is null");
                }

                foreach (var claim in claims)
                {
                    // If a role is missing or an add fails, the batch stops, but claims already
                    // added for earlier items are not undone.
                    var role = await _roleManager.FindByIdAsync(claim.roleId);

                    if (role is null)
                    {
                        return NotFound("Role not found");
                    }

                    var roleClaims = await _roleManager.GetClaimsAsync(role);

                    if (roleClaims != null && roleClaims.Count > 0)
                    {
                        // Duplicates are detected by Value alone, so a claim with the same value
                        // but a different type on the same role is also rejected.
                        var claimExists = roleClaims.FirstOrDefault(x => x.Value == claim.value);

                        if (claimExists is not null)
                        {
                            return BadRequest("Claim already exists");
                        }
                    }

                    var result = await _roleManager.AddClaimAsync(role, new Claim(claim.type, claim.value));

                    if (!result.Succeeded)
                    {
                        return BadRequest(result.Errors);
                    }
                }

                return Ok("Created Successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
                // Any exception, including one raised after earlier items were added, is logged
                // and returned as 400 with its message.
                return BadRequest(ex.Message);
            }
        }

        // POST: /DropClaimFromRole
        [HttpPost("/DropClaimFromRole")]
        [Authorize]
        public async Task<ActionResult> DropClaimFromRole(IEnumerable<DropClaimDto> dropClaimDtoList)
        {
            // The leading slash in the route places this endpoint at /DropClaimFromRole at the
            // site root, outside the api/Claims prefix.
            _logger.LogWarning("DropClaimFromRole requested by " + User.Identity!.Name);

            if (dropClaimDtoList == null || dropClaimDtoList.Count() < 1)
            {
                return BadRequest("Claim is null");
            }
            foreach (var dropClaimDto in dropClaimDtoList)
            {

                var role = await _roleManager.FindByIdAsync(dropClaimDto.roleId);

                if (role is null)
                {
                    return NotFound("Role not found");
                }
                var roleClaims = await _roleManager.GetClaimsAsync(role);

                if (roleClaims is null || roleClaims.Count < 1)
                {
                    return NotFound("Claim not found");
                }
                // The claim must first be found through RoleManager by its value. The matching row
                // is then fetched from RoleClaims by role id and value so that it can be edited.
                var claim = roleClaims.FirstOrDefault(x => x.Value == dropClaimDto.value);

                if (claim is null)
                {
                    return NotFound("Claim not found");
                }

                // FirstOrDefaultAsync takes a single matching row, so if the role holds several
                // rows with the same value, only one of them is moved per item.
                var result = await _context.RoleClaims.Where(x => x.RoleId == dropClaimDto.roleId && x.ClaimValue == dropClaimDto.value).FirstOrDefaultAsync();

                if (result is null)
                {
                    return NotFound("Claim not found");
                }
                // The claim is detached by moving its row to the role named "No Asignado", so the
                // row and its value are kept.
                var roleNoAssigned = await _context.Roles.Where(x => x.Name == "No Asignado").FirstOrDefaultAsync();
                result.RoleId = roleNoAssigned!.Id;

                try
                {
                    var resultUpdateClaim = _context.RoleClaims.Update(result);
                    if (resultUpdateClaim is null)
                    {
                        return BadRequest("Claim not updated");
                    }

                    // Saving per item commits each move before the next item is checked, so a
                    // later 404 or 400 leaves earlier moves in place. SaveChangesAsync returns the
                    // number of rows written, and zero is reported as a failure.
                    int resultSave = await _context.SaveChangesAsync();

                    if (resultSave < 1)
                    {
                        return BadRequest("Claim not saved");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.Message);
                    return BadRequest(ex.Message);
                }
            }
            
            _logger.LogWarning("Claim removed from role by " + User.Identity.Name);
            return Ok("Claim removed from role");
        }



        #region Private methods

        private bool RoleExists(int id)
        {
            return false;
        }

        #endregion
    }
}
