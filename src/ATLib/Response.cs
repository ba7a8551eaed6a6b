/*
 * Result wrappers: Response carries a success flag and a message, and Response<T> adds a typed
 * payload returned alongside them.
 */
namespace ATLib
{
    public class Response<T> : Response
    {
        public T Data { get; }


        public Response(bool status, string message, T data) : base(status, message)
        {
            Data = data;
        }
    }

    public class Response
    {
        public string Message { get; }
        public bool Status { get; }

        public Response(bool status, string message)
        {
            Message = message;
            Status = status;
        }
    }


}
