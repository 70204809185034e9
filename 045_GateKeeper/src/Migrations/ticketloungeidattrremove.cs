/*
 * Migration that relaxes Ticket.SelectedLoungeIDs to an unbounded, nullable string. Down restores
 * the required, 100-character column.
 */
namespace GateKeeper.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class ticketloungeidattrremove : DbMigration
    {
        public override void Up()
        {
            AlterColumn("dbo.Ticket", "SelectedLoungeIDs", c => c.String());
        }
        
        public override void Down()
        {
            // This fails if any row holds null or more than 100 characters.
            AlterColumn("dbo.Ticket", "SelectedLoungeIDs", c => c.String(nullable: false, maxLength: 100));
        }
    }
}
