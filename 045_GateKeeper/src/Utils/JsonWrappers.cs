namespace GateKeeper.Utils
{
    // The JSON answers of the MVC actions, in the shapes the Ticket and User actions write inline:
    // d = { success, error }, f = { success, errors }, g = { success, Item }.

    public class d<TSuccess, TError>
    {
        public d(TSuccess success, TError error)
        {
            this.success = success;
            this.error = error;
        }

        public TSuccess success { get; set; }
        public TError error { get; set; }
    }

    public class f<TSuccess, TErrors>
    {
        public f(TSuccess success, TErrors errors)
        {
            this.success = success;
            this.errors = errors;
        }

        public TSuccess success { get; set; }
        public TErrors errors { get; set; }
    }

    public class g<TSuccess, TItem>
    {
        public g(TSuccess success, TItem item)
        {
            this.success = success;
            Item = item;
        }

        public TSuccess success { get; set; }
        public TItem Item { get; set; }
    }
}
