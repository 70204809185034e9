/*
 * An empty class with only a default constructor; it holds no definitions.
 */
namespace GateKeeper.BLE.DFU
{
    public class DFUDefines
    {
        public DFUDefines()
        {
        }
    }
}
