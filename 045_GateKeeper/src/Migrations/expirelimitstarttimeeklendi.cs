/*
 * Replaces the ExpireTime column on dbo.Ticket with a nullable ExpireLimitStartTime column, and
 * Down swaps them back.
 */
namespace GateKeeper.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class expirelimitstarttimeeklendi : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.Ticket", "ExpireLimitStartTime", c => c.DateTime());
            DropColumn("dbo.Ticket", "ExpireTime");
        }
        
        public override void Down()
        {
            // ExpireTime returns as a required date-time, and the expiry values that Up dropped
            // are not recovered.
            AddColumn("dbo.Ticket", "ExpireTime", c => c.DateTime(nullable: false));
            DropColumn("dbo.Ticket", "ExpireLimitStartTime");
        }
    }
}
