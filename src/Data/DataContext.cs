/*
 * EF Core context holding the Identity tables for User plus a Lines table, configured through
 * injected options.
 */
using GalvaTia.Models.Domain;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace GalvaTia.Data
{
    public class DataContext : IdentityDbContext<User>
    {
        public DataContext(DbContextOptions<DataContext> options) : base(options)
        {
        }

        public DbSet<Line> Lines => Set<Line>();
    }
}
