namespace GateKeeper.Migrations
{
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.5.1")]
    public sealed class addedAccesibleLoungestoticket : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(addedAccesibleLoungestoticket));
        
        string IMigrationMetadata.Id
        {
            get { return "202409280210359_added AccesibleLounges to ticket"; }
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
            AddColumn("dbo.Ticket", "AccesibleLounges", c => c.String());
        }
        
        public override void Down()
        {
            DropColumn("dbo.Ticket", "AccesibleLounges");
        }
    }
}
