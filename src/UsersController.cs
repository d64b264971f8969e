/*
 * Exposes authenticated REST endpoints under api/Users for listing, reading, creating, editing,
 * soft-deleting, restoring and activating user accounts. Direct queries go through DataContext to
 * load users with their Lines, while UserManager and RoleManager handle roles and save changes.
 * Profile images are stored as files under the content root's Images folder; the user row keeps
 * only the file name, and the read endpoints return the file as a base64 data URI. Deletion only
 * sets a flag, which GetUsers filters out and Restore clears.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using GalvaTia.Data;
using GalvaTia.Models.Domain;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Microsoft.Extensions.Hosting.Internal;
using GalvaTia.Models.DTO.Users;
using Microsoft.IdentityModel.Tokens;
using Microsoft.AspNetCore.Authorization;
using System.Data;


namespace GalvaTia.Controllers
{
    /// <summary>
    /// Every action also carries [Authorize], which requires an authenticated caller but no
    /// particular role.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class UsersController : ControllerBase
    {
        /// <summary>
        /// Used for direct queries that need the Lines navigation or a phone-number lookup; account
        /// changes and role changes go through _userManager instead.
        /// </summary>
        private readonly DataContext _context;
        private readonly RoleManager<IdentityRole> _roleManager;
        private readonly UserManager<User> _userManager;
        private readonly ILogger<UsersController> _logger;
        private readonly IWebHostEnvironment _hostingEnvironment;

        public UsersController(DataContext context, RoleManager<IdentityRole> roleManager, UserManager<User> userManager, ILogger<UsersController> logger, IWebHostEnvironment webHostEnvironment)
        {
            _context = context;
            _roleManager = roleManager;
            _userManager = userManager;
            _hostingEnvironment = webHostEnvironment;
            _logger = logger;
        }

        // GET: api/Users
        [HttpGet]
        [Authorize]
        public async Task<ActionResult<IEnumerable<GetUserResponse>>> GetUsers([FromQuery] string? queryString = null)
        {
            try
            {
                // Loads every user with their Lines into memory, so the deleted-user filter and
                // the text search below run in memory rather than in the database.
                var userList = _context.Users.Include(x => x.Lines).ToList();

                var users = new List<GetUserResponse>();

                foreach(var user in userList)
                {
                    // Makes one role lookup per user, so the number of queries grows with the
                    // number of users.
                    var roles = await _userManager.GetRolesAsync(user);
                    var image = "";
                    // A null UrlImage becomes an empty segment, which yields the Images folder
                    // path itself. The IsNullOrEmpty check on the next line keeps that path from
                    // being read.
                    var rutaImagen = Path.Combine(_hostingEnvironment.ContentRootPath, "Images", user.UrlImage ?? "");
                    if (!user.UrlImage.IsNullOrEmpty() && System.IO.File.Exists(rutaImagen))
                    {
                        var imagenBytes = System.IO.File.ReadAllBytes(rutaImagen);
                        // The prefix always says PNG, whatever extension the stored file has.
                        image = "data:image/png;base64," + Convert.ToBase64String(imagenBytes);
                        if (image.IsNullOrEmpty())
                        {
                            image = "";
                        }
                    }
                    var us = new GetUserResponse
                    {
                        UserId = user.Id,
                        Email = user.Email!,
                        Names = user.Names,
                        LastNames = user.LastNames,
                        PhoneNumber = user.PhoneNumber!,
                        Birthday = user.Birthday.ToString()!,
                        DefaultEnvironment = user.DefaultEnvironment,
                        Role = roles.FirstOrDefault() ?? "",
                        Deleted = user.Deleted,
                        Active = user.Active,
                        UrlImage = image,
                        CreatedAt = user.CreatedAt,
                        UpdatedAt = user.UpdatedAt,
                        Lines = user.Lines?.Select(x => x.Name).ToList()
                    };
                    
                    // Deleted users are dropped only after their response has been built, so they
                    // are excluded from both the plain and the filtered result.
                    if (!us.Deleted)
                    {
                        users.Add(us);
                    }
                }

                // A null or empty query returns every non-deleted user. UpdatedAt and CreatedAt
                // are strings, so sorting compares their text. Users created through PostUser and
                // never edited have an UpdatedAt of "", which sorts last in descending order and
                // is then ordered by CreatedAt among themselves.
                if (queryString.IsNullOrEmpty())
                {
                    return Ok(users.OrderByDescending(x => x.UpdatedAt).ThenByDescending(x => x.CreatedAt).Distinct().ToList());
                } else
                {
                    // string.Contains is an ordinal, case-sensitive match. For example, "ana"
                    // matches "Mariana" but not "Ana". A user is kept if any of names, last names,
                    // email, phone or role contains the query.
                    var usersReturned = users.Where(x => x.Names.Contains(queryString!) || x.LastNames.Contains(queryString!) || x.Email.Contains(queryString!) || x.PhoneNumber.Contains(queryString!) || x.Role.Contains(queryString!)).ToList();                    return Ok(usersReturned.OrderByDescending(x => x.UpdatedAt).ThenByDescending(x => x.CreatedAt).Distinct().ToList());
                }

            }
            catch (Exception ex)
            {
                // Any exception during loading or file reading becomes a 400 whose body is the
                // exception message.
                return BadRequest(ex.Message);
            }
        }

        [HttpGet("{id}")]
        [Authorize]
        public async Task<ActionResult<User>> GetUser(string id)
        {
            // Unlike GetUsers, this does not filter on Deleted, so a soft-deleted user is still
            // returned by id.
            var findUser = _context.Users.Where(x => x.Id == id).Include(x => x.Lines).FirstOrDefault();

            if (findUser == null)
            {
                return NotFound();
            }

            string image = "";
            // When UrlImage is null or empty, the combined path points at the Images folder.
            // File.Exists returns false for a folder, so image stays "".
            var rutaImagen = Path.Combine(_hostingEnvironment.ContentRootPath, "Images", findUser.UrlImage ?? "");
            if (System.IO.File.Exists(rutaImagen))
            {
                var imagenBytes = System.IO.File.ReadAllBytes(rutaImagen);
                image = "data:image/png;base64," + Convert.ToBase64String(imagenBytes);
            }
            var roles = await _userManager.GetRolesAsync(findUser);
            // The declared result type is User, but the body actually sent is a GetUserResponse,
            // built with the same mapping GetUsers uses.
            GetUserResponse user = new()
            {
                UserId = findUser.Id!,
                Email = findUser.Email!,
                Names = findUser.Names,
                LastNames = findUser.LastNames,
                PhoneNumber = findUser.PhoneNumber!,
                Birthday = findUser.Birthday.ToString()!,
                DefaultEnvironment = findUser.DefaultEnvironment,
                Role = roles.FirstOrDefault() ?? "",
                Deleted = findUser.Deleted,
                Active = findUser.Active,
                UrlImage = image,
                CreatedAt = findUser.CreatedAt,
                UpdatedAt = findUser.UpdatedAt,
                Lines = findUser.Lines.Select(x => x.Name).ToList(),
            };
            return Ok(user);
        }

        [HttpPut]
        [Authorize]
        public async Task<ActionResult<GetUserResponse>> PutUser(PutUserDto user)
        {
            try
            {
                // Compares against the server's local date. A birthday of today is accepted, and a
                // birthday of tomorrow is rejected.
                if (user.Birthday > DateOnly.FromDateTime(DateTime.Now))
                {
                    return BadRequest("Birthday can't be greater than today");
                }
                // The user is loaded through DataContext with Lines included, so that the Lines
                // collection can be replaced below.
                var findUser = _context.Users.Where(x => x.Id == user.UserId.ToString()).Include(x => x.Lines).FirstOrDefault();
                if (findUser == null)
                {
                    return NotFound("User not found");
                }

                string fileName = "";
                string rutaArchivo = "";
                // With no stored image, an upload is saved under a new GUID name. Without an
                // upload, fileName stays "", so the user keeps having no image.
                if (findUser.UrlImage.IsNullOrEmpty())
                {
                    if (user.Image != null)
                    {
                        fileName = Guid.NewGuid().ToString() + Path.GetExtension(user.Image.FileName);
                        rutaArchivo = Path.Combine(_hostingEnvironment.ContentRootPath, "Images", fileName);
                        using (var stream = new FileStream(rutaArchivo, FileMode.Create))
                        {
                            await user.Image.CopyToAsync(stream);
                        }
                    }
                }
                else
                {
                    // With a stored image and no upload, the stored name is kept. An upload whose
                    // FileName equals the stored GUID name also keeps the stored file. Any other
                    // upload is written to a new GUID-named file and replaces the reference.
                    fileName = findUser.UrlImage ?? "";
                    if (user.Image != null)
                    {
                        if (findUser.UrlImage != user.Image.FileName) {
                            fileName = Guid.NewGuid().ToString() + Path.GetExtension(user.Image.FileName);
                            rutaArchivo = Path.Combine(_hostingEnvironment.ContentRootPath, "Images", fileName);
                            using (var stream = new FileStream(rutaArchivo, FileMode.Create))
                            {
                                await user.Image.CopyToAsync(stream);
                            }
                        }
                    }
                }
                // Each requested line name is resolved by an exact Name match. Unknown names add
                // nothing, and a name matching several Lines adds all of them.
                List<Line> LinesTemp = new List<Line>();
                foreach (var line in user.Lines)
                {
                    LinesTemp.AddRange(_context.Lines.Where(x => x.Name == line).ToList());
                }
                findUser.Names = user.Names;
                // UserName and Email both take the new email, and NormalizedUserName is set to its
                // lower-case form here.
                findUser.NormalizedUserName = user.Email!.ToLowerInvariant();
                findUser.Email = user.Email;
                findUser.UserName = user.Email;
                findUser.LastNames = user.LastNames;
                findUser.Birthday = user.Birthday;
                findUser.DefaultEnvironment = user.DefaultEnvironment;
                findUser.PhoneNumber = user.PhoneNumber;
                findUser.ConcurrencyStamp = DateTime.Now.ToString();
                findUser.UrlImage = fileName;
                findUser.UpdatedAt = DateTime.Now.ToString();
                findUser.UpdatedBy = User.Identity!.Name.ToString()!;
                // Replaces the whole Lines collection, so any line left out of the request is
                // unlinked from the user.
                findUser.Lines = LinesTemp;

                var oldRole = await _userManager.GetRolesAsync(findUser);
                var currentOldRole = oldRole.FirstOrDefault();
                var newRole = user.Role;

                // A role change happens only when the user already has a role and the request
                // names a different, non-null one. A user with no current role gets no role from
                // this endpoint. The new role is added before the old one is removed.
                if (currentOldRole != newRole && currentOldRole != null && newRole != null)
                {
                    await _userManager.AddToRoleAsync(findUser, newRole);
                    await _userManager.RemoveFromRoleAsync(findUser, currentOldRole);
                }

                // Saves the field changes to the tracked user. A failed save returns the Identity
                // errors as a 400.
                var result = await _userManager.UpdateAsync(findUser);

                if (!result.Succeeded)
                {
                    return BadRequest(result.Errors);
                }

                // Role echoes the requested value even when the role-change branch above was
                // skipped. UrlImage here is the stored file name, not the data URI that the GET
                // endpoints return.
                var response = new GetUserResponse
                {
                    UserId = findUser.Id!,
                    Email = findUser.Email!,
                    Names = findUser.Names,
                    LastNames = findUser.LastNames,
                    PhoneNumber = findUser.PhoneNumber!,
                    Birthday = findUser.Birthday.ToString()!,
                    DefaultEnvironment = findUser.DefaultEnvironment,
                    Role = user.Role,
                    Deleted = findUser.Deleted,
                    Active = findUser.Active,
                    UrlImage = fileName,
                    CreatedAt = findUser.CreatedAt,
                    UpdatedAt = findUser.UpdatedAt,
                    Lines = findUser.Lines.Select(x => x.Name).ToList(),
                };
                return Ok(response);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpPost]
        [Authorize]
        public async Task<ActionResult<GetUserResponse>> PostUser(PostUserDto user)
        {
            // Checks model validation, then rejects a birthday later than the server's local date
            // before anything is written.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            if (user.Birthday > DateOnly.FromDateTime(DateTime.Now))
            {
                return BadRequest("Birthday can't be greater than today");
            }
            try
            {
                // Rejects the request if either the email is already used, through Identity's
                // lookup, or the phone number is already used, through a direct query on the Users
                // table.
                var userWithEmail = await _userManager.FindByEmailAsync(user.Email);
                var userWithPhone = _context.Users.Where(x => x.PhoneNumber == user.PhoneNumber).FirstOrDefault();
                if (userWithPhone != null || userWithEmail != null)
                {
                    return BadRequest("Use another mail or phone");
                }
                string nombreImagen = "";
                string rutaArchivo = "";
                // The uploaded image is written under a GUID name before the account exists.
                // nombreImagen stays "" when no image is sent.
                if (user.Image != null)
                {
                    nombreImagen = Guid.NewGuid().ToString() + Path.GetExtension(user.Image.FileName);
                    rutaArchivo = Path.Combine(_hostingEnvironment.ContentRootPath, "Images", nombreImagen);
                    using (var stream = new FileStream(rutaArchivo, FileMode.Create))
                    {
                        await user.Image.CopyToAsync(stream);
                    }
                }
                List<Line> LinesTemp = new List<Line>();
                foreach (var line in user.Lines)
                {
                    LinesTemp.AddRange(_context.Lines.Where(x => x.Name == line).ToList());
                }

                // New accounts start inactive, not deleted, with email and phone marked confirmed.
                // UpdatedAt starts as "", which places never-edited users last in GetUsers'
                // ordering.
                var result = await _userManager.CreateAsync(
                    new User
                    {
                        Email = user.Email,
                        PhoneNumber = user.PhoneNumber,
                        Birthday = user.Birthday,
                        DefaultEnvironment = user.DefaultEnvironment,
                        Names = user.Names,
                        LastNames = user.LastNames,
                        UserName = user.Email,
                        NormalizedEmail = user.Email!.ToLowerInvariant(),
                        NormalizedUserName = user.Email.ToLowerInvariant(),
                        LockoutEnabled = false,
                        LockoutEnd = null, // Sin bloqueo
                        TwoFactorEnabled = false,
                        AccessFailedCount = 0,
                        Active = false,
                        ConcurrencyStamp = DateTime.Now.ToString(),
                        Deleted = false,
                        EmailConfirmed = true,
                        SecurityStamp = DateTime.Now.ToString(),
                        PhoneNumberConfirmed = true,
                        UrlImage = nombreImagen,
                        CreatedAt = DateTime.Now.ToString(),
                        CreatedBy = User.Identity!.Name.ToString()!,
                        DeletedAt = "",
                        DeletedBy = "",
                        UpdatedAt = "",
                        UpdatedBy = "",
                        Lines = LinesTemp,
                    },
                    user.Password);

                if (result.Succeeded)
                {
                    // Reloads the account by email to get the stored entity that the lockout and
                    // role calls below operate on.
                    var createdUser = await _userManager.FindByEmailAsync(user.Email);
                    if (createdUser != null) {
                        await _userManager.SetLockoutEnabledAsync(createdUser, false);
                        await _userManager.SetLockoutEndDateAsync(createdUser, null);
                    }

                    // A role name not yet known is created on the fly, with its NormalizedName set
                    // to lower case.
                    var roleExists = await _roleManager.RoleExistsAsync(user.Role);
                    if (!roleExists)
                    {
                        var roleResult = await _roleManager.CreateAsync(new IdentityRole
                        {
                            Name = user.Role,
                            NormalizedName = user.Role.ToLower(),
                            ConcurrencyStamp = DateTime.Now.ToString()
                        });

                        if (!roleResult.Succeeded)
                        {
                            // At this point the account already exists. A failure here or in
                            // AddToRoleAsync returns the errors but leaves the user in place
                            // without a role.
                            return BadRequest(roleResult.Errors);
                        }
                    }
                    var addRoleResult = await _userManager.AddToRoleAsync(createdUser, user.Role);
                    if (addRoleResult.Succeeded)
                    {
                        var response = new GetUserResponse
                        {
                            UserId = createdUser.Id,
                            Email = createdUser.Email ?? "",
                            Names = createdUser.Names,
                            LastNames = createdUser.LastNames,
                            PhoneNumber = createdUser.PhoneNumber ?? "",
                            Birthday = createdUser.Birthday.ToString()!,
                            DefaultEnvironment = createdUser.DefaultEnvironment,
                            Role = user.Role ?? "",
                            Deleted = createdUser.Deleted,
                            Active = createdUser.Active,
                            UrlImage = createdUser.UrlImage ?? "",
                            CreatedAt = createdUser.CreatedAt,
                            UpdatedAt = createdUser.UpdatedAt,
                            Lines = createdUser.Lines.Select(x => x.Name).ToList(),
                        };
                        return Ok(response);
                    }
                    else
                    {
                        return BadRequest(addRoleResult.Errors);
                    }
                }
                else
                {
                    return BadRequest(result.Errors);
                }
            }
            catch (Exception e)
            {
                // Logs the message only, not the exception itself, then returns the same message
                // as a 400.
                _logger.LogError(e.Message);
                return BadRequest(e.Message);
            }
        }

        [HttpDelete("{id}")]
        [Authorize]
        public async Task<IActionResult> DeleteUser(Guid id)
        {
            var user = await _userManager.FindByIdAsync(id.ToString());
            if (user == null)
            {
                return NotFound();
            }
            // A soft delete: the row stays, GetUsers hides it, GetUser still returns it, and
            // Restore undoes the flag.
            user.Deleted = true;
            user.DeletedBy = User.Identity!.Name.ToString()!;
            user.DeletedAt = DateTime.Now.ToString();
            var result = await _userManager.UpdateAsync(user);
            if (result.Succeeded)
            {
                return Ok();
            }

            return BadRequest(result.Errors);
        }

        [HttpGet("Switch/{id}")]
        [Authorize]
        public async Task<ActionResult> Switch(Guid id)
        {
            var user = await _userManager.FindByIdAsync(id.ToString());
            if (user == null)
            {
                return NotFound();
            }
            // Flips the current value, so two calls return the user to its original state.
            // PostUser creates accounts inactive, so one call activates a new user.
            user.Active = !user.Active;

            var result = await _userManager.UpdateAsync(user);
            if (result.Succeeded)
            {
                return Ok();
            }

            return BadRequest(result.Errors);
        }

        [HttpGet("Restore/{id}")]
        [Authorize]
        public async Task<ActionResult<GetUserResponse>> Restore(Guid id)
        {
            var user = await _userManager.FindByIdAsync(id.ToString());
            if (user == null)
            {
                return NotFound();
            }

            // DeletedBy and DeletedAt are overwritten with a "Restored by:" marker and the restore
            // time. After a restore, they describe the last restore rather than the deletion.
            user.Deleted = false;
            user.DeletedBy = "Restored by:" + User.Identity.Name;
            user.DeletedAt = DateTime.Now.ToString();
            var result = await _userManager.UpdateAsync(user);

            if (result.Succeeded)
            {
                var roles = await _userManager.GetRolesAsync(user);
                // Lines is not filled here, unlike in the other endpoints that build this
                // response. UrlImage is the stored file name rather than a data URI.
                var response = new GetUserResponse
                {
                    UserId = user.Id,
                    Email = user.Email ?? "",
                    Names = user.Names,
                    LastNames = user.LastNames,
                    PhoneNumber = user.PhoneNumber ?? "",
                    Birthday = user.Birthday.ToString()!,
                    DefaultEnvironment = user.DefaultEnvironment,
                    Role = roles.FirstOrDefault() ?? "",
                    Deleted = user.Deleted,
                    Active = user.Active,
                    UrlImage = user.UrlImage ?? "",
                    CreatedAt = user.CreatedAt,
                    UpdatedAt = user.UpdatedAt,
                };
                return Ok(response);
            }

            return BadRequest(result.Errors);
        }

    }
}
