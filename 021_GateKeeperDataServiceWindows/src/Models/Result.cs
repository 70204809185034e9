/*
 * Extends the base Result with a typed Data payload, set by constructor or property.
 */
namespace GateKeeper.DataService.Windows.Models
{
    public class Result<T> : Result
    {
        public Result()
        {
        }

        public Result(T data)
        {
            Data = data;
        }

        public T Data { get; set; }
    }
}
