/*
 * Adds a required ValidUntil date-time column to dbo.Ticket on upgrade and removes it again on
 * downgrade.
 */
namespace GateKeeper.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class tickedvalidtimeeklendi : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.Ticket", "ValidUntil", c => c.DateTime(nullable: false));
        }
        
        public override void Down()
        {
            DropColumn("dbo.Ticket", "ValidUntil");
        }
    }
}
