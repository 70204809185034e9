namespace GateKeeper.Migrations
{
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.5.1")]
    public sealed class Insidedeletedfromticket : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(Insidedeletedfromticket));
        
        string IMigrationMetadata.Id
        {
            get { return "202409280101286_Inside deleted from ticket"; }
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
            DropColumn("dbo.Ticket", "Inside");
        }
        
        public override void Down()
        {
            AddColumn("dbo.Ticket", "Inside", c => c.Boolean(nullable: false));
        }
    }
}
