using System.CodeDom.Compiler;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;
using System.Resources;

namespace GateKeeper.Migrations
{
    [GeneratedCode("EntityFramework.Migrations", "6.5.1")]
    public sealed partial class staffcardloungevestaffcardttransactioneklendi : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(staffcardloungevestaffcardttransactioneklendi));
        
        string IMigrationMetadata.Id
        {
            get { return "202411292142487_staff card lounge ve staffcardt transaction eklendi"; }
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
