using System;

namespace Solvomex.ECR.Terminal
{
    /// <summary>
    /// A terminal command failed: the connection could not be opened, a message could not be sent
    /// or received, or the command is not allowed. The inner exception, where there is one, is the
    /// cause.
    /// </summary>
    public class ECRCommunicationException : Exception
    {
        public ECRCommunicationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
