/*
 * Declares DFUDefines, a class with no members.
 */
namespace GateKeeper.BLE.DFU
{
    public class DFUDefines
    {
    }
}
