/*
 * Wraps a Result code with an untyped payload. The defaults are Result.None and null Data, and
 * callers cast Data themselves.
 */
using ServiceApp.Enums;

namespace ServiceApp.Models
{
    public class ServiceResult
    {
        public Result Result { get; set; }
        public object Data { get; set; }

        public ServiceResult(Result result = Result.None, object data = null)
        {
            Result = result;
            Data = data;
        }
    }
}
