namespace galnevex.Services.Responses
{
    /// <summary>
    /// Outcome of a service call: Ok tells success, Message carries the text shown to the caller.
    /// </summary>
    public class Result
    {
        public bool Ok { get; set; }
        public string Message { get; set; }

        public Result() { }

        public Result(bool ok, string message)
        {
            Ok = ok;
            Message = message;
        }

        public static Result FromOk(string message = null) => new Result(true, message);

        public static Result FromError(string message) => new Result(false, message);
    }

    /// <summary>
    /// Outcome that also carries a value.
    /// </summary>
    public class Result<T> : Result
    {
        public T Value { get; set; }

        public Result() { }

        public Result(bool ok, string message, T value) : base(ok, message)
        {
            Value = value;
        }

        public static Result<T> FromOk(T value) => new Result<T>(true, null, value);

        public static new Result<T> FromError(string message) => new Result<T>(false, message, default(T));
    }
}
