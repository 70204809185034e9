/*
 * Replaces Ticket.ExpireLimitStartTime, a nullable date-time, with a required int column
 * ExpireLimitInHours, so that expiry is held as a number of hours, and Down reverses the swap.
 */
namespace GateKeeper.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class expiremimthourseklendi : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.Ticket", "ExpireLimitInHours", c => c.Int(nullable: false));
            DropColumn("dbo.Ticket", "ExpireLimitStartTime");
        }
        
        public override void Down()
        {
            AddColumn("dbo.Ticket", "ExpireLimitStartTime", c => c.DateTime());
            DropColumn("dbo.Ticket", "ExpireLimitInHours");
        }
    }
}
