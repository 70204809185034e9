/*
 * Moves the lounge link from TicketTransaction to Ticket, giving each ticket one required
 * AccesibleLoungeId foreign key in place of the SelectedLoungeIDs text. It also replaces
 * Ticket.ValidUntil with a required ExpireTime, which is added to both tables. Down restores the
 * old layout.
 */
namespace GateKeeper.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class tickedloungeidtosingle : DbMigration
    {
        public override void Up()
        {
            // The foreign key and the index on TicketTransaction.LoungeId are removed first,
            // because that column is dropped at the end of Up.
            DropForeignKey("dbo.TicketTransaction", "LoungeId", "dbo.Lounge");
            DropIndex("dbo.TicketTransaction", new[] { "LoungeId" });
            AddColumn("dbo.Ticket", "AccesibleLoungeId", c => c.Int(nullable: false));
            AddColumn("dbo.Ticket", "ExpireTime", c => c.DateTime(nullable: false));
            AddColumn("dbo.TicketTransaction", "ExpireTime", c => c.DateTime(nullable: false));
            CreateIndex("dbo.Ticket", "AccesibleLoungeId");
            // When a lounge is deleted, its tickets are deleted with it.
            AddForeignKey("dbo.Ticket", "AccesibleLoungeId", "dbo.Lounge", "Id", cascadeDelete: true);
            DropColumn("dbo.Ticket", "SelectedLoungeIDs");
            DropColumn("dbo.Ticket", "ValidUntil");
            DropColumn("dbo.TicketTransaction", "LoungeId");
        }
        
        public override void Down()
        {
            // Restored columns come back empty of their old data. The new foreign key and index
            // are dropped before AccesibleLoungeId itself.
            AddColumn("dbo.TicketTransaction", "LoungeId", c => c.Int(nullable: false));
            AddColumn("dbo.Ticket", "ValidUntil", c => c.DateTime(nullable: false));
            AddColumn("dbo.Ticket", "SelectedLoungeIDs", c => c.String(maxLength: 255));
            DropForeignKey("dbo.Ticket", "AccesibleLoungeId", "dbo.Lounge");
            DropIndex("dbo.Ticket", new[] { "AccesibleLoungeId" });
            DropColumn("dbo.TicketTransaction", "ExpireTime");
            DropColumn("dbo.Ticket", "ExpireTime");
            DropColumn("dbo.Ticket", "AccesibleLoungeId");
            CreateIndex("dbo.TicketTransaction", "LoungeId");
            AddForeignKey("dbo.TicketTransaction", "LoungeId", "dbo.Lounge", "Id", cascadeDelete: true);
        }
    }
}
