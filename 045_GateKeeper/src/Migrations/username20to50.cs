namespace GateKeeper.Migrations
{
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.5.1")]
    public sealed class username20to50 : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(username20to50));
        
        string IMigrationMetadata.Id
        {
            get { return "202409240002547_username 20 to 50"; }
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
            DropIndex("dbo.User", new[] { "Username" });
            AlterColumn("dbo.User", "Username", c => c.String(nullable: false, maxLength: 50));
            CreateIndex("dbo.User", "Username", unique: true);
        }
        
        public override void Down()
        {
            DropIndex("dbo.User", new[] { "Username" });
            AlterColumn("dbo.User", "Username", c => c.String(nullable: false, maxLength: 20));
            CreateIndex("dbo.User", "Username", unique: true);
        }
    }
}
