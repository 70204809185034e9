namespace GateKeeper.Migrations
{
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.5.1")]
    public sealed class ticketloungedegisiklik : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(ticketloungedegisiklik));
        
        string IMigrationMetadata.Id
        {
            get { return "202409280339035_ticket lounge degisiklik"; }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }
        
        public override void Up()
        {
            DropForeignKey("dbo.TicketLounge", "LoungeId", "dbo.Lounge");
            DropForeignKey("dbo.TicketLounge", "TicketId", "dbo.Ticket");
            DropIndex("dbo.TicketLounge", new[] { "TicketId" });
            DropIndex("dbo.TicketLounge", new[] { "LoungeId" });
            AddColumn("dbo.Ticket", "SelectedLoungeIDs", c => c.String());
            DropTable("dbo.TicketLounge");
        }
        
        public override void Down()
        {
            CreateTable(
                "dbo.TicketLounge",
                c => new
                    {
                        TicketId = c.Int(nullable: false),
                        LoungeId = c.Int(nullable: false),
                    })
                .PrimaryKey(t => new { t.TicketId, t.LoungeId });
            
            DropColumn("dbo.Ticket", "SelectedLoungeIDs");
            CreateIndex("dbo.TicketLounge", "LoungeId");
            CreateIndex("dbo.TicketLounge", "TicketId");
            AddForeignKey("dbo.TicketLounge", "TicketId", "dbo.Ticket", "Id", cascadeDelete: true);
            AddForeignKey("dbo.TicketLounge", "LoungeId", "dbo.Lounge", "Id", cascadeDelete: true);
        }
    }
}
