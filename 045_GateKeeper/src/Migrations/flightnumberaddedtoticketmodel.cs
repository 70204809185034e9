/*
 * Adds an optional FlightNumber string column of at most 20 characters to dbo.Ticket, and drops it
 * again on downgrade.
 */
namespace GateKeeper.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class flightnumberaddedtoticketmodel : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.Ticket", "FlightNumber", c => c.String(maxLength: 20));
        }
        
        public override void Down()
        {
            DropColumn("dbo.Ticket", "FlightNumber");
        }
    }
}
