using System;

namespace Solvomex.ECR.Terminal
{
    /// <summary>
    /// A terminal command failed or was refused before it was sent; the cause is the inner
    /// exception.
    /// </summary>
    public class ECRCommunicationException : Exception
    {
        public ECRCommunicationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
