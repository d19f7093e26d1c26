/*
 * Three shapes of the server's reply, which share Status and Exception and differ only in Result:
 * an untyped object, one typed value, or an array of them.
 */
namespace CrewConnection.ResultClasses
{
    /// <summary>The server's reply: Status 1 carries an error code in Exception.</summary>
    public class Response
    {
        public int Status { get; set; }
        public string Exception { get; set; }
        public object Result { get; set; }
    }

    public class ResponseResult<T>
    {
        public int Status { get; set; }
        public string Exception { get; set; }
        public T Result { get; set; }
    }

    public class ResponseResultList<T>
    {
        public int Status { get; set; }
        public string Exception { get; set; }
        public T[] Result { get; set; }
    }
}
