namespace GateKeeper.Utils
{
    // The JSON answers of the MVC actions, in the shapes the Ticket and User actions write inline:
    // { success, error }, { success, errors } and { success, Item }.

    public class SuccessError<TSuccess, TError>
    {
        public SuccessError(TSuccess success, TError error)
        {
            this.success = success;
            this.error = error;
        }

        public TSuccess success { get; set; }
        public TError error { get; set; }
    }

    public class SuccessErrors<TSuccess, TErrors>
    {
        public SuccessErrors(TSuccess success, TErrors errors)
        {
            this.success = success;
            this.errors = errors;
        }

        public TSuccess success { get; set; }
        public TErrors errors { get; set; }
    }

    public class SuccessItem<TSuccess, TItem>
    {
        public SuccessItem(TSuccess success, TItem item)
        {
            this.success = success;
            Item = item;
        }

        public TSuccess success { get; set; }
        public TItem Item { get; set; }
    }
}
