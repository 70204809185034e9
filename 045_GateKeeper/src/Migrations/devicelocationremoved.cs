/*
 * Removes the DeviceLocationId column from dbo.TicketTransaction on upgrade and restores it on
 * downgrade.
 */
namespace GateKeeper.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class devicelocationremoved : DbMigration
    {
        public override void Up()
        {
            DropColumn("dbo.TicketTransaction", "DeviceLocationId");
        }
        
        public override void Down()
        {
            // The column comes back as a required int, but the values it held before Up ran are
            // not restored.
            AddColumn("dbo.TicketTransaction", "DeviceLocationId", c => c.Int(nullable: false));
        }
    }
}
