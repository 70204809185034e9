namespace GateKeeper.Migrations
{
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.5.1")]
    public sealed class ticketloungetablosueklendi : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(ticketloungetablosueklendi));
        
        string IMigrationMetadata.Id
        {
            get { return "202409280248528_ticket lounge tablosu eklendi"; }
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
            CreateTable(
                "dbo.TicketLounge",
                c => new
                    {
                        TicketId = c.Int(nullable: false),
                        LoungeId = c.Int(nullable: false),
                    })
                .PrimaryKey(t => new { t.TicketId, t.LoungeId })
                .ForeignKey("dbo.Lounge", t => t.LoungeId)
                .ForeignKey("dbo.Ticket", t => t.TicketId)
                .Index(t => t.TicketId)
                .Index(t => t.LoungeId);
            
            DropColumn("dbo.Ticket", "AccesibleLounges");
        }
        
        public override void Down()
        {
            AddColumn("dbo.Ticket", "AccesibleLounges", c => c.String());
            DropForeignKey("dbo.TicketLounge", "TicketId", "dbo.Ticket");
            DropForeignKey("dbo.TicketLounge", "LoungeId", "dbo.Lounge");
            DropIndex("dbo.TicketLounge", new[] { "LoungeId" });
            DropIndex("dbo.TicketLounge", new[] { "TicketId" });
            DropTable("dbo.TicketLounge");
        }
    }
}
