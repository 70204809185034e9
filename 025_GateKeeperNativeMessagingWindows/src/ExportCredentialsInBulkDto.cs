/*
 * Query for export-credentials-bulk, which carries only the PIN sent with the request.
 */
namespace GateKeeper.NativeMessaging.Windows
{
    public class ExportCredentialsInBulkDto
    {
        public string Pin { get; set; }
    }
}
