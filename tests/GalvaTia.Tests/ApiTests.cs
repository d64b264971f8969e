/*
 * Integration tests that drive the API through an HttpClient from WebApplicationFactory<Program>
 * and check status codes, plain-text replies and camel-cased JSON. Most tests start with SignIn,
 * which requests a recovery mail, pulls the token from the mail file, sets a known password, logs
 * in and installs the access token as the client's bearer header. Other helpers build multipart
 * forms, create users and find ids by listing api/Users and api/Roles.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using GalvaTia.Data;
using GalvaTia.Models.Domain;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GalvaTia.Tests
{
    // Each test runs the real program over HTTP on its own temporary SQLite database and mail folder.
    public class ApiTests : IDisposable
    {
        /// <summary>
        /// E-mail of the account Program seeds from the Admin section; SignIn works only if the two
        /// agree.
        /// </summary>
        private const string Admin = "admin@galvatia.example";
        /// <summary>
        /// Has to pass Identity's default password rules, which Program leaves unchanged: Secret1!
        /// has upper and lower case, a digit, a symbol and 8 characters against a minimum of 6.
        /// </summary>
        private const string Password = "Secret1!";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh directory.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private readonly WebApplicationFactory<Program> _factory;
        private readonly HttpClient _client;

        public ApiTests()
        {
            // Set before the factory builds the host so configuration reads them; the double
            // underscore maps to ConnectionStrings:DefaultConnection, the value Program hands to
            // UseSqlite. They are process-wide, which works because xUnit runs the tests of one
            // class one after another.
            Environment.SetEnvironmentVariable("ConnectionStrings__DefaultConnection", $"Data Source={_folder}/test.db");
            // EmailClient.Send writes each message as an .eml file into this folder, where
            // RecoveryToken and Mail read it back.
            Environment.SetEnvironmentVariable("MAIL_FOLDER", Path.Combine(_folder, "mail"));
            _factory = new WebApplicationFactory<Program>();
            // The first client starts the host, so Program's database creation and seeding run
            // here.
            _client = _factory.CreateClient();
        }

        public void Dispose()
        {
            // The host is stopped first; ClearAllPools then closes pooled SQLite connections that
            // would keep test.db open and make Directory.Delete fail.
            _factory.Dispose();
            SqliteConnection.ClearAllPools();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public async Task SignIn_GetMeReturnsTheAdministrator()
        {
            await SignIn();

            var me = await _client.GetFromJsonAsync<JsonElement>("api/Auth/GetMe");

            Assert.Equal(Admin, me.GetProperty("email").GetString());
            Assert.Equal("Administrador", me.GetProperty("role").GetString());
        }

        [Fact]
        public async Task PasswordRecovery_ActivatesANewUser()
        {
            await SignIn();
            await PostUser("ana@mail.example", "5551234");
            // A new user gets the text New user even with the password it was created with, until
            // the recovery flow sets a new one.
            Assert.Equal("New user", await Text(await Login("ana@mail.example", "Passw0rd!")));

            // After the token from ana's mail sets a new password, login returns 200 with a body
            // whose tokenType is Bearer.
            var changed = await ChangePassword("ana@mail.example", await RecoveryToken("ana@mail.example"), "N3w-Passw0rd");

            Assert.Equal("Password Changed", await Text(changed));
            var login = await Login("ana@mail.example", "N3w-Passw0rd");
            Assert.Equal(HttpStatusCode.OK, login.StatusCode);
            Assert.Equal("Bearer", (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("tokenType").GetString());
        }

        [Fact]
        public async Task RejectionMail_GoesToTheRecipient()
        {
            var response = await _client.PutAsync("api/Auth/EnviarEmailRechazo", null);

            Assert.Equal("Email Sent", await Text(response));
            Assert.Contains("Subject: Jakiado", Mail("recipient@mail.example"));
        }

        [Fact]
        public async Task RoleClaims_AddListAndDropToNoAsignado()
        {
            await SignIn();
            var roleId = await RoleId("Administrador");
            var claims = new[] { new { roleId, type = "Menu", value = "Usuarios" }, new { roleId, type = "Menu", value = "Reportes" } };

            Assert.Equal("Created Successfully", await Text(await _client.PostAsJsonAsync("api/Claims", claims)));
            // The repeated batch is refused with 400, and the count below stays 2, so none of it
            // was added.
            var again = await _client.PostAsJsonAsync("api/Claims", claims);
            Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
            Assert.Equal("Claim already exists", await Text(again));
            Assert.Equal(2, (await _client.GetFromJsonAsync<JsonElement>("api/Claims")).GetArrayLength());

            // This route is rooted, outside api/Claims, and takes an array of role id and value
            // pairs.
            var drop = await _client.PostAsJsonAsync("/DropClaimFromRole", new[] { new { roleId, value = "Reportes" } });

            Assert.Equal("Claim removed from role", await Text(drop));
            // Dropping keeps the claim row but moves it to the No Asignado role, so Reportes is
            // still listed under that role's id.
            var dropped = (await _client.GetFromJsonAsync<JsonElement>("api/Claims")).EnumerateArray().Single(x => x.GetProperty("claimValue").GetString() == "Reportes");
            Assert.Equal(await RoleId("No Asignado"), dropped.GetProperty("roleId").GetString());
        }

        [Fact]
        public async Task UserClaims_MenuGivesOnlyMenuValues()
        {
            await SignIn();
            var userId = (await _client.GetFromJsonAsync<JsonElement>("api/Auth/GetMe")).GetProperty("userId").GetString();
            // The claims carry no roleId, and the admin is the only user; Administrador has no
            // claims in a fresh database, so every claim below comes from Supervisor.
            var role = new { RoleName = "Supervisor", RoleClaims = new[] { new { type = "Menu", value = "Usuarios" }, new { type = "Permiso", value = "Editar" } }, Users = new[] { userId } };
            Assert.Equal(HttpStatusCode.OK, (await _client.PostAsJsonAsync("api/Roles", role)).StatusCode);

            // Menu returns bare values of Menu-type claims only, leaving Editar out; GetByUser
            // returns an object per claim, in posting order.
            var menu = await _client.GetFromJsonAsync<string[]>($"api/Claims/Menu/{userId}");
            var all = await _client.GetFromJsonAsync<JsonElement>($"api/Claims/GetByUser/{userId}");

            Assert.Equal(new[] { "Usuarios" }, menu);
            Assert.Equal(new[] { "Usuarios", "Editar" }, all.EnumerateArray().Select(x => x.GetProperty("value").GetString()));
        }

        [Fact]
        public async Task Roles_CreateGetRenameListDelete()
        {
            await SignIn();
            // AdminId needs the admin to be the only user at this point.
            var role = new { RoleName = "Supervisor", RoleClaims = new[] { new { type = "Menu", value = "Usuarios" } }, Users = new[] { await AdminId() } };
            Assert.Equal(HttpStatusCode.OK, (await _client.PostAsJsonAsync("api/Roles", role)).StatusCode);
            var id = await RoleId("Supervisor");

            Assert.Equal("Supervisor", (await _client.GetFromJsonAsync<JsonElement>($"api/Roles/{id}")).GetProperty("name").GetString());
            // Renaming takes the new name from the path, sends no body and keeps the role id.
            Assert.Equal(HttpStatusCode.OK, (await _client.PutAsync($"api/Roles/{id}/Jefes", null)).StatusCode);
            Assert.Equal(id, await RoleId("Jefes"));
            Assert.Equal(HttpStatusCode.NoContent, (await _client.DeleteAsync($"api/Roles/{id}")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"api/Roles/{id}")).StatusCode);
        }

        [Fact]
        public async Task Users_CreateGetSearchUpdateDeleteRestoreSwitch()
        {
            await SignIn();
            // The line is inserted straight through DataContext so that Linea A, sent by PostUser,
            // names an existing line.
            using (var scope = _factory.Services.CreateScope())
            {
                var context = scope.ServiceProvider.GetRequiredService<DataContext>();
                context.Lines.Add(new Line { Name = "Linea A" });
                context.SaveChanges();
            }
            // Any bytes do: the test only checks that they come back unchanged inside a base64
            // data URL with a png media type.
            var image = new byte[] { 137, 80, 78, 71, 1, 2, 3 };

            var id = (await (await PostUser("ana@mail.example", "5551234", image: image)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("userId").GetString();

            var user = await _client.GetFromJsonAsync<JsonElement>($"api/Users/{id}");
            Assert.Equal("data:image/png;base64," + Convert.ToBase64String(image), user.GetProperty("urlImage").GetString());
            Assert.Equal("Linea A", user.GetProperty("lines")[0].GetString());
            // queryString matches part of the e-mail; ana@mail is not in the admin's address, so
            // only ana is found.
            Assert.Equal(new[] { id }, await UserIds("?queryString=ana@mail"));

            var unknownRole = await _client.PutAsync("api/Users", Form(("UserId", id!), ("Email", "ana@mail.example"), ("PhoneNumber", "5551234"), ("Birthday", "1990-05-01"),
                ("Names", "Ana"), ("LastNames", "Perez"), ("Role", "Nadie"), ("DefaultEnvironment", "dev"), ("Lines", "Linea A")));
            Assert.Equal(HttpStatusCode.BadRequest, unknownRole.StatusCode);
            var put = await _client.PutAsync("api/Users", Form(("UserId", id!), ("Email", "ana@mail.example"), ("PhoneNumber", "5551234"), ("Birthday", "1990-05-01"),
                ("Names", "Anita"), ("LastNames", "Perez"), ("Role", "Operador"), ("DefaultEnvironment", "dev"), ("Lines", "Linea A")));
            Assert.Equal(HttpStatusCode.OK, put.StatusCode);
            Assert.Equal("Anita", (await _client.GetFromJsonAsync<JsonElement>($"api/Users/{id}")).GetProperty("names").GetString());

            // Delete hides the user from the list and Restore brings it back; Restore and Switch
            // are GET requests.
            Assert.Equal(HttpStatusCode.OK, (await _client.DeleteAsync($"api/Users/{id}")).StatusCode);
            Assert.DoesNotContain(id, await UserIds(""));
            Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync($"api/Users/Restore/{id}")).StatusCode);
            Assert.Contains(id, await UserIds(""));
            Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync($"api/Users/Switch/{id}")).StatusCode);
            Assert.True((await _client.GetFromJsonAsync<JsonElement>($"api/Users/{id}")).GetProperty("active").GetBoolean());
        }

        [Fact]
        public async Task Login_CountsFailuresLocksOnTheFifthRecoveryUnlocksNoRoleSignsInUnconfirmedGetsNoSession()
        {
            await SignIn();
            Assert.Equal(HttpStatusCode.NotFound, (await Login("nobody@mail.example", Password)).StatusCode);

            // Attempts 1 to 4 each report their running count, such as Invalid Password 3 on the
            // third.
            for (var attempt = 1; attempt < 5; attempt++)
            {
                Assert.Equal("Invalid Password " + attempt, await Text(await Login(Admin, "wrong")));
            }
            // The fifth failure locks the account, and then even the right password gets User
            // Locked.
            Assert.Equal("User Locked", await Text(await Login(Admin, "wrong")));
            Assert.Equal("User Locked", await Text(await Login(Admin, Password)));

            // Setting a new password through recovery clears the lock.
            await ChangePassword(Admin, await RecoveryToken(Admin), Password);
            Assert.Equal(HttpStatusCode.OK, (await Login(Admin, Password)).StatusCode);

            await PostUser("ana@mail.example", "5551234");
            await ChangePassword("ana@mail.example", await RecoveryToken("ana@mail.example"), Password);
            // With Operador deleted ana has no role, yet a client without the admin's header logs
            // her in with 200.
            await _client.DeleteAsync($"api/Roles/{await RoleId("Operador")}");
            var client = _factory.CreateClient();
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("api/Auth/Login", new { user = "ana@mail.example", password = Password })).StatusCode);

            using (var scope = _factory.Services.CreateScope())
            {
                var context = scope.ServiceProvider.GetRequiredService<DataContext>();
                context.Users.Single(x => x.Email == "ana@mail.example").EmailConfirmed = false;
                context.SaveChanges();
            }
            // Factory clients keep cookies, so a fresh client shows the rejected login left no
            // session: GetMe answers 401.
            client = _factory.CreateClient();
            Assert.Equal("Email not confirmed", await Text(await client.PostAsJsonAsync("api/Auth/Login", new { user = "ana@mail.example", password = Password })));
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/Auth/GetMe")).StatusCode);
        }

        [Fact]
        public async Task Auth_RejectsMismatchedEmailsBadTokenAndMissingBearer()
        {
            // No SignIn here: ValidateEmail and ChangePassword need no bearer token but answer 400
            // to differing addresses and an unusable token.
            var mismatch = await _client.PostAsJsonAsync("api/Auth/ValidateEmail", new { email = Admin, confirmEmail = "other@mail.example" });
            var badToken = await ChangePassword(Admin, "not-a-token", Password);
            // Each of these GET routes is expected to answer 401 without a bearer, including those
            // given Guid.Empty as an id.
            var noBearer = new[] { "api/Auth/GetMe", "api/Roles", "api/Users", $"api/Users/{Guid.Empty}", $"api/Users/Switch/{Guid.Empty}", $"api/Users/Restore/{Guid.Empty}" };

            Assert.Equal(HttpStatusCode.BadRequest, mismatch.StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, badToken.StatusCode);
            foreach (var url in noBearer)
            {
                Assert.Equal(HttpStatusCode.Unauthorized, (await _client.GetAsync(url)).StatusCode);
            }
        }

        [Fact]
        public async Task PostRole_RejectsEmptyValuesInvalidNameAndExistingRole()
        {
            await SignIn();
            var users = new[] { "someone" };
            var claims = new[] { new { type = "Menu", value = "Usuarios" } };

            var empty = await _client.PostAsJsonAsync("api/Roles", new { RoleName = "", RoleClaims = claims, Users = users });
            var invalid = await _client.PostAsJsonAsync("api/Roles", new { RoleName = "Jefe1", RoleClaims = claims, Users = users });
            var existing = await _client.PostAsJsonAsync("api/Roles", new { RoleName = "Administrador", RoleClaims = claims, Users = users });

            // The requests differ only in RoleName: empty, containing a digit as in Jefe1, and an
            // existing name.
            Assert.StartsWith("Invalid request - empty values", await Text(empty));
            Assert.Equal("Invalid name", await Text(invalid));
            Assert.Equal("Role already exists", await Text(existing));
        }

        [Fact]
        public async Task PostUser_RejectsUsedEmailUsedPhoneAndFutureBirthday()
        {
            await SignIn();
            await PostUser("ana@mail.example", "5551234");

            // A taken e-mail and a taken phone get the same message, which doesn't say which one
            // is in use.
            var usedEmail = await PostUser("ana@mail.example", "5559999");
            var usedPhone = await PostUser("eva@mail.example", "5551234");
            var future = await PostUser("eva@mail.example", "5559999", DateTime.Now.AddDays(2).ToString("yyyy-MM-dd"));

            Assert.Equal("Use another mail or phone", await Text(usedEmail));
            Assert.Equal("Use another mail or phone", await Text(usedPhone));
            Assert.Equal("Birthday can't be greater than today", await Text(future));
        }

        private async Task SignIn()
        {
            // Seeding leaves the admin without a password, so one is set through recovery before
            // logging in.
            await ChangePassword(Admin, await RecoveryToken(Admin), Password);
            var login = await (await Login(Admin, Password)).Content.ReadFromJsonAsync<JsonElement>();
            // Only requests on _client carry this token; clients made later with CreateClient do
            // not.
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("accessToken").GetString());
        }

        private Task<HttpResponseMessage> Login(string user, string password) =>
            _client.PostAsJsonAsync("api/Auth/Login", new { user, password });

        private Task<HttpResponseMessage> ChangePassword(string email, string token, string password) =>
            _client.PostAsJsonAsync("api/Auth/ChangePassword", new { email, token, password });

        private async Task<string> RecoveryToken(string email)
        {
            // Both addresses match because ValidateEmail refuses differing ones.
            Assert.Equal("Email Sent", await Text(await _client.PostAsJsonAsync("api/Auth/ValidateEmail", new { email, confirmEmail = email })));
            // The token is the link's value after recover-password/?token= up to the next &;
            // UnescapeDataString undoes its URL encoding, turning %2B back into +. With no match
            // Groups[1].Value is empty.
            return Uri.UnescapeDataString(Regex.Match(Mail(email), "recover-password/\\?token=([^&]+)").Groups[1].Value);
        }

        // The newest mail to the recipient that the e-mail stand-in left in the mail folder.
        private string Mail(string recipient) =>
            Directory.GetFiles(Path.Combine(_folder, "mail")).OrderBy(File.GetLastWriteTimeUtc).Select(File.ReadAllText).Last(x => x.Contains("To: " + recipient + "\n"));

        /// <summary>
        /// Names, password Passw0rd!, role Operador and line Linea A are fixed; only e-mail, phone,
        /// birthday and image vary.
        /// </summary>
        private Task<HttpResponseMessage> PostUser(string email, string phone, string birthday = "1990-05-01", byte[]? image = null)
        {
            var form = Form(("Email", email), ("PhoneNumber", phone), ("Birthday", birthday), ("Names", "Ana"), ("LastNames", "Perez"),
                ("Password", "Passw0rd!"), ("Role", "Operador"), ("DefaultEnvironment", "prod"), ("Lines", "Linea A"));
            if (image != null)
            {
                // A file part named Image, with file name face.png, binds to the IFormFile
                // property.
                form.Add(new ByteArrayContent(image), "Image", "face.png");
            }
            return _client.PostAsync("api/Users", form);
        }

        /// <summary>
        /// Each tuple becomes one text part named for the property it binds to; repeating a name
        /// sends several values for one list.
        /// </summary>
        private static MultipartFormDataContent Form(params (string Name, string Value)[] fields)
        {
            var form = new MultipartFormDataContent();
            foreach (var field in fields)
            {
                form.Add(new StringContent(field.Value), field.Name);
            }
            return form;
        }

        /// <summary>
        /// The query is appended as given, so pass it with its leading ? or as an empty string.
        /// </summary>
        private async Task<string?[]> UserIds(string query) =>
            (await _client.GetFromJsonAsync<JsonElement>("api/Users" + query)).EnumerateArray().Select(x => x.GetProperty("userId").GetString()).ToArray();

        /// <summary>
        /// Single throws unless exactly one user is listed.
        /// </summary>
        private async Task<string?> AdminId() =>
            (await _client.GetFromJsonAsync<JsonElement>("api/Users")).EnumerateArray().Single().GetProperty("userId").GetString();

        private async Task<string?> RoleId(string name) =>
            (await _client.GetFromJsonAsync<JsonElement>("api/Roles")).EnumerateArray().Single(x => x.GetProperty("name").GetString() == name).GetProperty("id").GetString();

        /// <summary>
        /// Replies are compared as plain text, such as Email Sent, so the body is read unparsed.
        /// </summary>
        private static Task<string> Text(HttpResponseMessage response) => response.Content.ReadAsStringAsync();
    }
}
