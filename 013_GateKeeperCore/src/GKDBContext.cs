/*
 * Entity Framework Core context over a SQLite database file, exposing one set per stored entity
 * type and configuring the user-to-device and user-to-credential relationships.
 */
using GateKeeper.Core.Model;
using Microsoft.EntityFrameworkCore;

namespace GateKeeper.Core
{

    public class GKDBContext : DbContext
    {
        public DbSet<GKApp> GKApps { get; set; }
        public DbSet<GKUser> GKUsers { get; set; }
        public DbSet<GKCredential> GKCredentials { get; set; }
        public DbSet<GKDevice> GKDevices { get; set; }
        public DbSet<GKPinSettings> GKPinSettings { get; set; }
        public DbSet<GKSettings> GKSettings { get; set; }
        public DbSet<GKStats> GKStats { get; set; }
        public DbSet<GKEvent> GKEvents { get; set; }
        public DbSet<GKAppFilter> GKAppFilters { get; set; }

        public GKDBContext() : base()
        {
            // Each construction creates the database and its tables if they are missing; an
            // existing database is left as it is, even when its schema differs from the model.
            Database.EnsureCreated();
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // The file path comes from GKDBUpgrader and is quoted so spaces in it do not break the
            // connection string.
            optionsBuilder.UseSqlite($"Data Source=\"{GKDBUpgrader.GetDBPath(16)}\"");
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            // Deleting a user also deletes its devices and credentials, both linked through
            // UserID.
            modelBuilder.Entity<GKUser>().HasMany(t => t.Devices).WithOne(x => x.GKUser).HasForeignKey(p => p.UserID).OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<GKUser>().HasMany(t => t.Credentials).WithOne(x => x.GKUser).HasForeignKey(p => p.UserID).OnDelete(DeleteBehavior.Cascade);
        }
    }
}
