/*
 * Builds an ASP.NET Core API on a SQLite DataContext with Identity for User, then seeds before
 * serving: the database, the No Asignado role and the role named by Admin:Role, an administrator
 * from the Admin section, and an Images folder.
 */
using GalvaTia.Data;
using GalvaTia.Models.Domain;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers();
builder.Services.AddDbContext<DataContext>(options => options.UseSqlite(builder.Configuration.GetConnectionString("DefaultConnection")));
// Lockout after 6 failed attempts; roles are stored as IdentityRole.
builder.Services.AddIdentityApiEndpoints<User>(options => options.Lockout.MaxFailedAccessAttempts = 6)
    .AddRoles<IdentityRole>()
    .AddEntityFrameworkStores<DataContext>()
    .AddDefaultUI();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    var context = scope.ServiceProvider.GetRequiredService<DataContext>();
    var roleManager = scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>();
    var userManager = scope.ServiceProvider.GetRequiredService<UserManager<User>>();
    var admin = app.Configuration.GetSection("Admin");

    // EnsureCreated builds the schema from the model only when the database is missing; it applies
    // no migrations.
    context.Database.EnsureCreated();
    foreach (var role in new[] { "No Asignado", admin["Role"]! })
    {
        if (!await roleManager.RoleExistsAsync(role))
        {
            await roleManager.CreateAsync(new IdentityRole(role));
        }
    }
    // The first account gets its password through ValidateEmail and ChangePassword.
    if (!context.Users.Any())
    {
        // Seeds only when no user exists; the account has no password, and its e-mail doubles as
        // user name and counts as confirmed.
        var user = new User
        {
            Email = admin["Email"],
            UserName = admin["Email"],
            Names = admin["Names"] ?? "",
            PhoneNumber = admin["PhoneNumber"],
            EmailConfirmed = true,
            PhoneNumberConfirmed = true,
            CreatedAt = DateTime.Now.ToString(),
        };
        await userManager.CreateAsync(user);
        await userManager.SetLockoutEnabledAsync(user, false);
        await userManager.AddToRoleAsync(user, admin["Role"]!);
    }
}
Directory.CreateDirectory(Path.Combine(app.Environment.ContentRootPath, "Images"));

app.MapControllers();

app.Run();
