using System;

namespace CrewConnection
{
    public static class Constants
    {
        /// <summary>Webmail is offered by servers from this version on.</summary>
        public static readonly Version MinServerVersionForMail = new Version(3, 0);

        public const string KEEP_CONNECTION_TO_THE_SERVER = "KEEP_CONNECTION_TO_THE_SERVER";
        public const string LOG_OUT = "LOG_OUT";
    }
}
