using System.CodeDom.Compiler;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;
using System.Resources;

namespace GateKeeper.Migrations
{
    [GeneratedCode("EntityFramework.Migrations", "6.5.1")]
    public sealed partial class ticketloungeidattrstrleng : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(ticketloungeidattrstrleng));
        
        string IMigrationMetadata.Id
        {
            get { return "202410050658421_ticket loungeid attrstrleng"; }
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
