using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;

namespace GateKeeper.Models
{
    /// <summary>
    /// The site's database, from the connection string "GateKeeperContext" in Web.config. Tables are named after the
    /// entities in the singular (dbo.Ticket, dbo.User), as the migrations give them.
    /// </summary>
    public class GateKeeperContext : DbContext
    {
        public GateKeeperContext() : base("name=GateKeeperContext")
        {
        }

        public DbSet<User> Users { get; set; }
        public DbSet<Lounge> Lounges { get; set; }
        public DbSet<Ticket> Tickets { get; set; }
        public DbSet<TicketTransaction> TicketTransactions { get; set; }
        public DbSet<StaffCard> StaffCards { get; set; }
        public DbSet<StaffCardTransaction> StaffCardTransactions { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            base.OnModelCreating(modelBuilder);
        }
    }
}
