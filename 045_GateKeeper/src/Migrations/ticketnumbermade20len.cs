/*
 * Widens Ticket.TicketNumber from 13 to 20 characters, and the column stays required and unique.
 * Down narrows it back to 13.
 */
namespace GateKeeper.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class ticketnumbermade20len : DbMigration
    {
        public override void Up()
        {
            // The unique index depends on the column, so it is dropped before the alter and
            // created again after it.
            DropIndex("dbo.Ticket", new[] { "TicketNumber" });
            AlterColumn("dbo.Ticket", "TicketNumber", c => c.String(nullable: false, maxLength: 20));
            CreateIndex("dbo.Ticket", "TicketNumber", unique: true);
        }
        
        public override void Down()
        {
            DropIndex("dbo.Ticket", new[] { "TicketNumber" });
            // Narrowing fails if any stored ticket number is longer than 13 characters.
            AlterColumn("dbo.Ticket", "TicketNumber", c => c.String(nullable: false, maxLength: 13));
            CreateIndex("dbo.Ticket", "TicketNumber", unique: true);
        }
    }
}
