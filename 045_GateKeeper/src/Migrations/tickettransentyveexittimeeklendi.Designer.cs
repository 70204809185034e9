using System.CodeDom.Compiler;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;
using System.Resources;

namespace GateKeeper.Migrations
{
    [GeneratedCode("EntityFramework.Migrations", "6.5.1")]
    public sealed partial class tickettransentyveexittimeeklendi : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(tickettransentyveexittimeeklendi));
        
        string IMigrationMetadata.Id
        {
            get { return "202502232320488_ticket trans enty ve exit time eklendi"; }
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
