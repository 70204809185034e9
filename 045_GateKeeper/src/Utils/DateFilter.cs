namespace GateKeeper.Utils
{
    /// <summary>A date range from the list and report screens, each bound as dd.MM.yyyy.</summary>
    public class DateFilter
    {
        public string start { get; set; }
        public string end { get; set; }
    }
}
