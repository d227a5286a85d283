/*
 * Event data for a terminal status message that carries both a plain text and an
 * IntermediateStatusInformation, filled from either side so the two agree.
 */
using log4net.Appender;
using System;
using Solvomex.ECR.Terminal;
using Solvomex.ECR.Terminal.ZVT;
using static log4net.Appender.ConsoleAppender;
using System.Xml.Serialization;

namespace Solvomex.ECR.Terminal
{
    public class InfoEventArgs : EventArgs
    {
        public readonly string Message;
        public InfoEventArgs(String Message, string appenderId = "")
        {
            this.Message = Message;
            // The same text goes into both language fields, built with the given appenderId.
            IntermediateStatusInformation = new IntermediateStatusInformation(appenderId)
            {
                MessageDE = Message,
                MessageEN = Message
            };
        }
        public InfoEventArgs(IntermediateStatusInformation IntermediateStatusInformation)
        {
            this.IntermediateStatusInformation = IntermediateStatusInformation;
            // Message takes the English text, not the German one.
            Message = this.IntermediateStatusInformation.MessageEN;
        }

        public IntermediateStatusInformation IntermediateStatusInformation { get; }
    }
}
