/*
 * Three outcome values; OK is first, so it is 0 and the default.
 */
namespace GateKeeper.Core.HTTPServer.Controllers
{
    public enum APIControllerStatus
    {
        OK,
        NotFound,
        NotAllowed,
    }
}
