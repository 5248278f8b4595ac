namespace IXRARIX.ExamLibrary.Models
{
    /// <summary>
    /// Response wrapper { code, msg, data } with code 200 and msg "OK".
    /// </summary>
    public class ResResult<T>
    {
        public ResResult(T data)
        {
            this.data = data;
        }

        public int code { get; set; } = 200;

        public string msg { get; set; } = "OK";

        public T data { get; set; }
    }
}
