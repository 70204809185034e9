/*
 * Entity Framework migration that creates a StaffCardTransaction table and adds a
 * SelectedLoungeIDs column to StaffCard. Each transaction row ties one staff card to one lounge
 * and records adult and child counts, timestamps and a soft-delete flag. Down undoes Up in reverse
 * order.
 */
namespace GateKeeper.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class staffcardloungevestaffcardttransactioneklendi : DbMigration
    {
        public override void Up()
        {
            // Both foreign keys cascade, so deleting a Lounge or StaffCard row also deletes its
            // transactions.
            CreateTable(
                "dbo.StaffCardTransaction",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        StaffCardId = c.Int(nullable: false),
                        LoungeId = c.Int(nullable: false),
                        AdultNumbers = c.Int(nullable: false),
                        ChildNumbers = c.Int(nullable: false),
                        Creation = c.DateTime(nullable: false),
                        LastUpdate = c.DateTime(nullable: false),
                        IsDeleted = c.Boolean(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.Lounge", t => t.LoungeId, cascadeDelete: true)
                .ForeignKey("dbo.StaffCard", t => t.StaffCardId, cascadeDelete: true)
                .Index(t => t.StaffCardId)
                .Index(t => t.LoungeId);
            
            // The column is nullable and limited to 255 characters.
            AddColumn("dbo.StaffCard", "SelectedLoungeIDs", c => c.String(maxLength: 255));
        }
        
        public override void Down()
        {
            // Foreign keys and indexes are dropped before the table they belong to.
            DropForeignKey("dbo.StaffCardTransaction", "StaffCardId", "dbo.StaffCard");
            DropForeignKey("dbo.StaffCardTransaction", "LoungeId", "dbo.Lounge");
            DropIndex("dbo.StaffCardTransaction", new[] { "LoungeId" });
            DropIndex("dbo.StaffCardTransaction", new[] { "StaffCardId" });
            DropColumn("dbo.StaffCard", "SelectedLoungeIDs");
            DropTable("dbo.StaffCardTransaction");
        }
    }
}
