/*
 * Migration that caps Ticket.SelectedLoungeIDs at 255 characters and leaves it nullable. Down
 * removes the cap.
 */
namespace GateKeeper.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class ticketloungeidattrstrleng : DbMigration
    {
        public override void Up()
        {
            // This fails if any existing value is longer than 255 characters.
            AlterColumn("dbo.Ticket", "SelectedLoungeIDs", c => c.String(maxLength: 255));
        }
        
        public override void Down()
        {
            AlterColumn("dbo.Ticket", "SelectedLoungeIDs", c => c.String());
        }
    }
}
