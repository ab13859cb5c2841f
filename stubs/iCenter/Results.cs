// Stands in for the Wlniao framework's result types (JSON: success, message, data).
namespace Wlniao
{
    public class ApiResult<T>
    {
        public bool success { get; set; }
        public string message { get; set; } = "";
        public T data { get; set; }
        public ApiResult() { }
        public ApiResult(string message) { this.message = message; }
    }
}

namespace Wlniao.i
{
    public class Result<T> : ApiResult<T>
    {
        public Result(string message) : base(message) { }
    }

    public class Result<T1, T2>
    {
        public T1 success { get; set; }
        public T2 message { get; set; }
        public Result(T1 success, T2 message) { this.success = success; this.message = message; }
    }

    public class ApiResult<T1, T2> : Result<T1, T2>
    {
        public ApiResult(T1 success, T2 message) : base(success, message) { }
    }

    public class FailResult : Result<bool, string>
    {
        public FailResult(string message) : base(false, message) { }
    }
}
