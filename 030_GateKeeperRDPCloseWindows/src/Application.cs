/*
 * Holds the name and arguments used to identify a target process.
 */
namespace GateKeeper.RDPClose.Windows {
    public class Application {

        public string Name { get; set; }
        public string Arguments { get; set; }
    }
}
