/*
 * Drops ExpireTime from dbo.TicketTransaction. Down adds it back as a required date-time, without
 * its earlier values.
 */
namespace GateKeeper.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class tickttransremoveexpire : DbMigration
    {
        public override void Up()
        {
            DropColumn("dbo.TicketTransaction", "ExpireTime");
        }
        
        public override void Down()
        {
            AddColumn("dbo.TicketTransaction", "ExpireTime", c => c.DateTime(nullable: false));
        }
    }
}
