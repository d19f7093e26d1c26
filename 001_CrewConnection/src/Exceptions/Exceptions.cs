using System;

namespace CrewConnection.Exceptions
{
    /// <summary>An error code the server answered with, or one the app raises about the server.</summary>
    public class ServerException : Exception
    {
        public ServerException(string message) : base(message) { }
        public ServerException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>The request did not reach the server or got no usable answer.</summary>
    public class PostToServerAsyncException : Exception
    {
        public PostToServerAsyncException(string message) : base(message) { }
        public PostToServerAsyncException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>The server's answer was not in the shape the API promises.</summary>
    public class ApiException : Exception
    {
        public ApiException() : base("The server gave an unexpected answer") { }
    }

    public class ServerUrlNullException : Exception
    {
        public ServerUrlNullException(string message) : base(message) { }
    }

    public class UserMustCreateNewPasswordException : Exception
    {
        public UserMustCreateNewPasswordException() : base("SYSTEM_SESSION_FIRST_TIME") { }
    }
}
