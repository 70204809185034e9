/*
 * Outcome of a DataService call with no payload: a success flag and error text.
 */
namespace GateKeeper.AppDock.Windows.Models
{
    public class Result
    {
        public bool Succeeded { get; set; }
        public string ErrorMessage { get; set; }
    }
}
