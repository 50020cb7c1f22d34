using System;

namespace meldaRel
{
    /// <summary>The server or the network could not be reached, or a transfer failed.</summary>
    public class ComCommunicationsException : Exception
    {
        public ComCommunicationsException(string message) : base(message) { }
    }

    /// <summary>The server answered with an error status, or local setup is incomplete.</summary>
    public class ComConfigurationException : Exception
    {
        public ComConfigurationException(string message) : base(message) { }
        public ComConfigurationException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>Sign-in, registration or permission was refused.</summary>
    public class ComAuthenticationException : Exception
    {
        public ComAuthenticationException(string message) : base(message) { }
    }

    public class CADEventArgs : EventArgs
    {
        public CADEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }

    /// <summary>StatusCode values of GenericReturnType that CloseChart compares against.</summary>
    public static class CloseChartResponseType
    {
        public const int Success = 0;
        public const int Fail = -1;
        public const int Unauthorized = 401;
    }
}
