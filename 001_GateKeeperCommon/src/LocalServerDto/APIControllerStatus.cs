/*
 * Three outcome codes with fixed numeric values: OK 0, NotFound 1, NotAllowed 2.
 */
namespace GateKeeper.Common.LocalServerDto
{
    public enum APIControllerStatus
    {
        OK = 0,

        NotFound = 1,

        NotAllowed = 2
    }
}
