/*
 * Migration that makes Ticket.SelectedLoungeIDs required and caps it at 100 characters. Down turns
 * it back into an unbounded, nullable string.
 */
namespace GateKeeper.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class ticketloungeidattradd : DbMigration
    {
        public override void Up()
        {
            // This fails if any existing row holds null or more than 100 characters.
            AlterColumn("dbo.Ticket", "SelectedLoungeIDs", c => c.String(nullable: false, maxLength: 100));
        }
        
        public override void Down()
        {
            AlterColumn("dbo.Ticket", "SelectedLoungeIDs", c => c.String());
        }
    }
}
