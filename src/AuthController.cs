/*
 * Exposes HTTP endpoints for reading the signed-in user's profile, checking credentials, emailing
 * a password-reset link and applying that reset. Accounts are looked up by email through the
 * Identity user manager. Login refuses users whose LockoutEnabled, Deleted or Active flags bar
 * them before it checks the password, and it sets the lock itself after repeated failures.
 * ValidateEmail puts a reset token into an emailed link, and ChangePassword consumes that token.
 * ChangePassword is also the only step here that clears the lock flags and sets Active, so a new
 * or locked user must go through that pair before Login can succeed.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.OpenApi.Any;
using System.ComponentModel.Design;
using System.Security.Claims;
using GalvaTia.Data;
using GalvaTia.Data.Dto;
using GalvaTia.Models.Domain;
using Azure.Communication.Email;
using System;
using Azure;
using LANLERIOBack.Models.DTO.Auth;
using GalvaTia.Models.DTO.Users;
using GalvaTia.Models.DTO.Auth;

namespace GalvaTia.Controllers
{
    /// <summary>
    /// The [controller] token resolves to "Auth", so the actions are reached at api/Auth/GetMe,
    /// api/Auth/Login and so on.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]

    public class AuthController : ControllerBase
    {
        private readonly DataContext _context;
        private readonly UserManager<User> _userManager;
        private readonly RoleManager<IdentityRole> _roleManager;

        private readonly SignInManager<User> _signInManager;

        private readonly ILogger<AuthController> _logger;
        private readonly IEmailSender _emailSender;

        /// <summary>
        /// All dependencies arrive through dependency injection; the email client used below is
        /// built inside each action instead of coming from here.
        /// </summary>
        public AuthController(DataContext context,RoleManager<IdentityRole> roleManager, SignInManager<User> signInManager, ILogger<AuthController> logger, UserManager<User> userManager, IEmailSender emailSender)
        {
            _userManager = userManager;
            _context = context;
            _roleManager = roleManager;
            _signInManager = signInManager;
            _logger = logger;
            _emailSender = emailSender;
        }

        [HttpGet("GetMe")]
        [Authorize]
        public async Task<ActionResult<User>> GetMe()
        {
            // The email claim comes from the authenticated principal; Login puts ClaimTypes.Email
            // into the principal it signs in, which is what makes this lookup work for sessions it
            // created.
            var email = User.FindFirst(ClaimTypes.Email)?.Value;
            var user = await _userManager.FindByEmailAsync(email);
            if (user == null)
            {
                return NotFound("Invalid User");
            }

            // Only the first role is reported. A user with no roles shows "No Asignado", and with
            // several roles the one reported depends on the order the store returns.
            IList<string> roles = await _userManager.GetRolesAsync(user);
            // A null Email, PhoneNumber or UrlImage is replaced by an empty string, so these
            // fields are never null in the response.
            GetUserResponse  userDto = new GetUserResponse() { 
                Active = user.Active,
                Deleted = user.Deleted,
                Email = user.Email??"",
                LastNames = user.LastNames,
                Names = user.Names,
                PhoneNumber = user.PhoneNumber??"",
                Role = roles.FirstOrDefault()??"No Asignado",
                UrlImage = user.UrlImage??"",
                UserId = user.Id,
                DefaultEnvironment = user.DefaultEnvironment
            };

            return Ok( userDto );
        }
        [HttpPost("Login")]
        public async Task<ActionResult<Microsoft.AspNetCore.Identity.SignInResult>> Login(ValidateCredentialsDto loginDto)
        {
            // With [ApiController], invalid models are normally rejected with 400 before the
            // action runs, so this branch matters only if that automatic behaviour is turned off.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The DTO's user field is treated as an email address; there is no lookup by user
            // name.
            var user = await _userManager.FindByEmailAsync(loginDto.user);
            if (user == null)
            {
                return NotFound("Invalid User");
            }
            
            // The flag alone decides here, not LockoutEnd: once the failure branch below sets it,
            // every login is refused until ChangePassword sets it back to false.
            if(user.LockoutEnabled)
            {
                return Unauthorized("User Locked");
            }
            if (user.Deleted == true)
            {
                return Unauthorized("Invalid User");
            }

            // Inactive accounts get a distinct "New user" message; ChangePassword sets Active to
            // true, so a successful reset is what activates them.
            if (user.Active == false)
            {
                
                return Unauthorized("New user");
            }


            // Passing true for lockoutOnFailure makes Identity increment AccessFailedCount on a
            // wrong password, so the count read further down already includes this attempt.
            var result = await _signInManager.CheckPasswordSignInAsync(user, loginDto.password, true);
            if(result.Succeeded)
            {
                // The failure count is reset before the confirmation checks, so a correct password
                // clears it even when the request is then refused for an unconfirmed email or
                // phone.
                await _userManager.ResetAccessFailedCountAsync(user);

                IList<string> roles = await _userManager.GetRolesAsync(user);

                // Confirmation is checked only after the password matches, so these two messages
                // reach only callers who supplied the right password.
                if (!user.EmailConfirmed)
                {
                    return Unauthorized("Email not confirmed");
                }
                if (!user.PhoneNumberConfirmed)
                {
                    return Unauthorized("Phone not confirmed");
                }

                ClaimsPrincipal principal;
                // The Name claim carries the user's Names, the Email claim is what GetMe reads
                // back, and the role is the first one or "No Asignado". "BearerToken" is the
                // identity's authentication type.
                principal = new ClaimsPrincipal(new ClaimsIdentity(new[]
                {new Claim(ClaimTypes.Name, user.Names),
                 new Claim(ClaimTypes.Email, user.Email),
                 new Claim(ClaimTypes.Role, roles?.FirstOrDefault() ?? "No Asignado")
                }, "BearerToken"));

                // SignIn without a scheme name passes the principal to the application's default
                // sign-in scheme, which writes the actual response.
                return SignIn(principal);
            }
            // The count is read after the failed check. For example, a count of 2 returns "Invalid
            // Password 2", and any count of 5 or more takes the lock branch.
            var attempts = await _signInManager.UserManager.GetAccessFailedCountAsync(user);
            if (attempts >= 5)
            {
                await _signInManager.UserManager.SetLockoutEnabledAsync(user, true);
                // The end date is set 150000 days ahead, roughly 410 years. Together with the flag
                // set just above, Login keeps refusing the user until ChangePassword clears both.
                await _signInManager.UserManager.SetLockoutEndDateAsync(user, DateTimeOffset.UtcNow.AddDays(150000));
                return Unauthorized("User Locked");
            }
            else
            {
                return Unauthorized("Invalid Password " + attempts);
            }
        }
        [HttpPost("ValidateEmail")]
        public async Task<IActionResult> ValidateEmail(ValidateEmailDto validateEmailDto)
        {
            if (validateEmailDto.email != validateEmailDto.confirmEmail)
            {
                return BadRequest("User and Confirm User must be equals");
            }
            var user = await _userManager.FindByEmailAsync(validateEmailDto.email);
            if (user == null)
            {
                return NotFound("Invalid User");
            }
            // Deleted users get 401 and no email is sent.
            if (user.Deleted == true)
            {
                return Unauthorized("Impossible to proceed");
            }

            var connectionString = "endpoint=https://communication-service.example/;accesskey=<ACCESS_KEY>";
            var emailClient = new EmailClient(connectionString);
            var sender = "admin@mailer.example";
            var frontUrlDev = "http://localhost:3000";
            var frontUrl = "https://frontend.example";

            // The token is bound to this user; ChangePassword passes it to ResetPasswordAsync,
            // which rejects it for any other user.
            var token = await _userManager.GeneratePasswordResetTokenAsync(user);
            // This link appears only inside an HTML comment in the body below, so recipients do
            // not see a button for it.
            var urlDev = $"{frontUrlDev}/recover-password/?token={Uri.EscapeDataString(token)}&email={Uri.EscapeDataString(validateEmailDto.email)}";

            // EscapeDataString percent-encodes the token and the email, so characters such as '+',
            // '/', '=' and '@' survive as query values; for example, '+' becomes %2B. The front
            // end must send the token back unchanged for ChangePassword to accept it.
            var url = $"{frontUrl}/recover-password/?token={Uri.EscapeDataString(token)}&email={Uri.EscapeDataString(validateEmailDto.email)}";
            var recipient = validateEmailDto.email;
            // The names are HTML-encoded, so markup in a user's name shows as text. The link is
            // inserted into the href as already escaped.
            var emailContent = new EmailContent("Recuperación de cuenta")
            {
                PlainText = "Correo de recuperación",
                Html = $@"
                    <!DOCTYPE html>
                    <html>
                    <head>
                        <link href=""https://fonts.cdnfonts.com/css/futura-std-2"" rel=""stylesheet"">
                
                    </head>
                    <body style = ""padding:50px; text-align: center;color:#1D1D33 ;font-family:Helvetica;"">
                        <header>
                        	<div style  =""display:block"">
                        		<img style =""width:30%; min-width:320px;height:auto;margin:0px 30px"" src = ""https://i.imgur.com/6etuGEC.png"">
                            </div>
                        </header>
                        	<div style=""display:flex; justify-content:start"">
                        		<h1 style=""color: #7E2A7D;"">Estimado {System.Net.WebUtility.HtmlEncode(user.Names)} {System.Net.WebUtility.HtmlEncode(user.LastNames)}</h1>
                        	</div>
                        	<div style=""display:flex; justify-content:start; text-align:justify"">
                        		<p style = ""font-family:'Futura Std'; font-size:20px"">Hemos recibido una solicitud para restablecer la contraseña de su cuenta. Para poder proceder con este cambio, por favor sigue los pasos a continuaci&oacute;n:</p>
                        	</div>
                            <div style=""display:flex; justify-content:start; text-align:justify"">
                        		<p style = ""font-family:'Futura Std'; font-size:20px"">1. Haz clic en el siguiente bot&oacute;n para acceder a la p&aacute;gina de restablecimiento de contraseña:</p>
                        	</div>
                            <div style=""margin:30px 30px"">
                            	<a href=""{url}"">
                        		<button  style = ""color:white;background-color: #7E2A7D;padding:10px 100px;border: none;border-radius: 10px"">
                                	Restablecer Contraseña
                                </button>
                                </a>
                        	</div>
                            <!--
                            <div style=""margin:30px 30px"">
                            	<a href=""{urlDev}"">
                        		<button  style = ""color:white;background-color: #7E2A7D;padding:10px 100px;border: none;border-radius: 10px"">
                                	Boton para desarrollo
                                </button>
                                </a>
                        	</div>
                            -->
                            <div style=""display:flex; justify-content:start; text-align:justify"">
                        		<p style = ""font-family:'Futura Std'; font-size:20px"">2. Una vez en la p&aacute;gina, ser&aacute;s guiado a trav&eacute;s del proceso para crear una nueva contraseña segura.</p>
                        	</div>
                            <div style=""display:flex; justify-content:start; text-align:justify"">
                            	
                        		<p style = ""font-family:'Futura Std'; font-size:20px""> <b>Importante: </b>Este enlace es v&aacute;lido por 24 horas desde el momento de recepci&oacute;n de este correo electr&oacute;nico. Si no completas el proceso dentro de este per&iacute;odo, deber&aacute;s iniciar una nueva solicitud de restablecimiento de contraseña. Si no solicitaste este cambio o no reconoces esta actividad, te pedimos que omitas este correo.</p>
                        	</div>
                            
                            <div>
                            	
                        		<p style = ""font-family:'Futura Std'; font-size:20px"">
                        		Gracias por tu atención y compromiso con la seguridad de tu cuenta.</br>
                                Atentamente,</br>
                        
                                </p>
                                <p style = ""color: #7E2A7D;font-weight:bold"">
                                    Equipo de Soporte
                                 </p>
                        	</div>
                    </body>
                    </html>"
            };

            var emailMessage = new EmailMessage(sender, recipient, emailContent);

            try
            {
                // WaitUntil.Completed makes this synchronous call return only after the service
                // reports the send finished. Any exception, including a send failure, becomes a
                // 400 whose body is the exception message.
                EmailSendOperation emailSendOperation = emailClient.Send(WaitUntil.Completed, emailMessage);
                return Ok("Email Sent");

            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }

        }
        [HttpPost("ChangePassword")]
        public async Task<ActionResult> ChangePassword(ChangePasswordDto changePasswordDto)
        {
            // No token check happens before the lookup; the email must belong to the same user the
            // token was generated for.
            var user = await _userManager.FindByEmailAsync(changePasswordDto.email);
            if (user == null)
            {
                return NotFound("Invalid User");
            }

            // ResetPasswordAsync verifies the token, applies the password rules and stores the new
            // password; if it fails, its errors are returned as a 400.
            var result = await _userManager.ResetPasswordAsync(user, changePasswordDto.token, changePasswordDto.password);

            if (result.Succeeded)
            {
                // These assignments undo what Login's failure branch sets and mark the account
                // active, which lets new and locked users sign in, subject to the email and phone
                // confirmation checks.
                user.LockoutEnd = null;
                user.AccessFailedCount = 0;
                user.LockoutEnabled = false;
                user.Active = true;

                // The result is reassigned so that the final BadRequest returns the errors of
                // whichever step failed, the reset or the update.
                result = await _userManager.UpdateAsync(user);
                if (result.Succeeded)
                    return Ok("Password Changed");
            }
            return BadRequest(result.Errors);
        }
        
        /// <summary>
        /// Takes no input and sends fixed content to a fixed recipient. It uses the same
        /// send-and-catch pattern as ValidateEmail but also writes the outcome to the console.
        /// </summary>
        [HttpPut("EnviarEmailRechazo")]
        public async Task<ActionResult> EnviarEmailRechazo()
        {
            var connectionString = "endpoint=https://communication-service.example/;accesskey=<ACCESS_KEY>";
            var emailClient = new EmailClient(connectionString);
            var recipient = "recipient@mail.example";
            var emailContent = new EmailContent("Jakiado")
            {
                PlainText = "Cuerpo del mensaje en texto plano.",
                Html = @"
                    <!DOCTYPE html>
                    <html>
                    <head>
                        <link href=""https://fonts.cdnfonts.com/css/futura-std-2"" rel=""stylesheet"">
                
                    </head>
                    <body style = ""padding:50px; text-align: center;color:#1D1D33 ;font-family:Helvetica;"">
                        <header>
                        	<div style  =""display:block"">
                        		<img style =""width:30%; min-width:320px;height:auto;margin:0px 30px"" src = ""https://i.imgur.com/6etuGEC.png"">
                            </div>
                        </header>
                        	<div style=""display:flex; justify-content:start"">
                        		<h1 style=""color: #7E2A7D;"">Estimado sdfsdfdsf</h1>
                        	</div>
                        	<div style=""display:flex; justify-content:start; text-align:justify"">
                        		<p style = ""font-family:'Futura Std'; font-size:20px"">Hemos recibido una solicitud para restablecer la contraseña de su cuenta. Para poder proceder con este cambio, por favor sigue los pasos a continuaci&oacute;n:</p>
                        	</div>
                            <div style=""display:flex; justify-content:start; text-align:justify"">
                        		<p style = ""font-family:'Futura Std'; font-size:20px"">1. Haz clic en el siguiente bot&oacute;n para acceder a la p&aacute;gina de restablecimiento de contraseña:</p>
                        	</div>
                            <div style=""margin:30px 30px"">
                            	<a href=""google.com"">
                        		<button  style = ""color:white;background-color: #7E2A7D;padding:10px 100px;border: none;border-radius: 10px"">
                                	Restablecer Contraseña
                                </button>
                                </a>
                        	</div>
                            <!--
                            <div style=""margin:30px 30px"">
                            	<a href=""google.com"">
                        		<button  style = ""color:white;background-color: #7E2A7D;padding:10px 100px;border: none;border-radius: 10px"">
                                	Boton para desarrollo
                                </button>
                                </a>
                        	</div>
                            -->
                            <div style=""display:flex; justify-content:start; text-align:justify"">
                        		<p style = ""font-family:'Futura Std'; font-size:20px"">2. Una vez en la p&aacute;gina, ser&aacute;s guiado a trav&eacute;s del proceso para crear una nueva contraseña segura.</p>
                        	</div>
                            <div style=""display:flex; justify-content:start; text-align:justify"">
                            	
                        		<p style = ""font-family:'Futura Std'; font-size:20px""> <b>Importante: </b>Este enlace es v&aacute;lido por 24 horas desde el momento de recepci&oacute;n de este correo electr&oacute;nico. Si no completas el proceso dentro de este per&iacute;odo, deber&aacute;s iniciar una nueva solicitud de restablecimiento de contraseña. Si no solicitaste este cambio o no reconoces esta actividad, te pedimos que omitas este correo.</p>
                        	</div>
                            
                            <div>
                            	
                        		<p style = ""font-family:'Futura Std'; font-size:20px"">
                        		Gracias por tu atención y compromiso con la seguridad de tu cuenta.</br>
                                Atentamente,</br>
                        
                                </p>
                                <p style = ""color: #7E2A7D;font-weight:bold"">
                                    Equipo de Soporte
                                 </p>
                        	</div>
                    </body>
                    </html>"
            };

            var sender = "admin@mailer.example";

            var emailMessage = new EmailMessage(sender, recipient, emailContent);

            try
            {
                EmailSendOperation emailSendOperation = emailClient.Send(WaitUntil.Completed, emailMessage);
                // The operation's Value can be null, hence the null-conditional call before
                // ToString.
                Console.WriteLine("Email enviado con éxito. ID de la respuesta: " + emailSendOperation.Value?.ToString());
                return Ok("Email Sent");

            }
            catch (Exception ex)
            {
                // The failure is logged to the console as well as returned as a 400 with the
                // exception message.
                Console.WriteLine("Error al enviar el email: " + ex.Message);
                return BadRequest(ex.Message);
            }

        }
        


    }
}
