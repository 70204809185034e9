/*
 * Migration that adds EntryTime and ExitTime columns to TicketTransaction. Down drops both columns
 * in reverse order.
 */
namespace GateKeeper.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class tickettransentyveexittimeeklendi : DbMigration
    {
        public override void Up()
        {
            // EntryTime is required.
            AddColumn("dbo.TicketTransaction", "EntryTime", c => c.DateTime(nullable: false));
            // ExitTime is nullable, so a row can have an entry time without an exit time.
            AddColumn("dbo.TicketTransaction", "ExitTime", c => c.DateTime());
        }
        
        public override void Down()
        {
            DropColumn("dbo.TicketTransaction", "ExitTime");
            DropColumn("dbo.TicketTransaction", "EntryTime");
        }
    }
}
