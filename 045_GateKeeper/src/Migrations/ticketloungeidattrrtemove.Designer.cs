using System.CodeDom.Compiler;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;
using System.Resources;

namespace GateKeeper.Migrations
{
    [GeneratedCode("EntityFramework.Migrations", "6.5.1")]
    public sealed partial class ticketloungeidattrrtemove : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(ticketloungeidattrrtemove));
        
        string IMigrationMetadata.Id
        {
            get { return "202410050657184_ticket loungeid attr rtemove"; }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }
    }
}
