/*
 * Parses framed messages into typed responses. The base constructor drops an optional leading byte
 * 2 and everything from the first byte 3, then reads a two-digit message identifier and a
 * one-digit sequence number. It keeps the remaining data in Message and then calls the virtual
 * ParseData. Each subclass overrides ParseData to cut its fields from fixed offsets of that same
 * string, where offset 3 is the first character after the header.
 */
using Solvomex.ECR.Terminal.Logger;
using LoggerAbstraction.Logger;
using System;
using Solvomex.ECR.Terminal.Helper;

namespace Solvomex.ECR.Terminal.Spire.Response
{
    public class ResponseBase
    {
        protected static ILogger _log { get { return LogManager.GetLogger(AppenderId); } }

        private string m_Message;
        private int m_MessageIdentifier;
        private int m_SequenceNumber;

        public ResponseBase(string Message)
        {
            int Start = 0;

            // ASCII encodes plain text as one byte per character, so the byte positions found here
            // are also the string positions used by Substring below.
            var MessageBytes = System.Text.Encoding.ASCII.GetBytes(Message);
            if (MessageBytes[0] == 2)
                Start++;

            int End = 0;

            // Without a byte 3, the data runs to the end of the message.
            while ((End < MessageBytes.Length) && (MessageBytes[End] != 3))  {
                End++;
            }

            var MessageData = Message.Substring(Start, End - Start);

            MessageIdentifier = Int32.Parse(MessageData.Substring(0, 2));
            SequenceNumber = Int32.Parse(MessageData.Substring(2, 1));

            this.Message = MessageData;

            _log.DebugFormat("MessageIdentifier {0}, Sequence# {1}", MessageIdentifier, SequenceNumber);

            // This virtual call from the base constructor runs a subclass override before the
            // subclass constructor body, so overrides may rely only on the string passed in.
            ParseData(MessageData);
        }

        public string Message
        {
            get {return m_Message;}
            set {m_Message = value;}
        }

        public int MessageIdentifier
        {
            get {return m_MessageIdentifier;}
            set {m_MessageIdentifier = value;}
        }

        public int SequenceNumber
        {
            get {return m_SequenceNumber;}
            set {m_SequenceNumber = value;}
        }

        public virtual void ParseData(string Message)
        {
        }
        public static string AppenderId { get; set; }
    }

    public class ProcessSwipedCard : ResponseBase
    {
        public ProcessSwipedCard(string Message) : base(Message)
        {
        }

        public override void ParseData(string Message)
        {
        }
    }

    public class GetSwipedTransactionData : ResponseBase
    {
        public GetSwipedTransactionData(string Message) : base(Message)
        {
        }

        public override void ParseData(string Message)
        {
            // Needs at least 43 characters of data, or Substring throws.
            Track2 = Message.Substring(3, 40);
        }

        private string m_Track2;

        public string Track2
        {
            get {return m_Track2;}
            set {m_Track2 = value;}
        }
    }

    public class StatusMessage : ResponseBase
    {
        private string m_Status;

        public StatusMessage(string Message) : base(Message)
        {
        }

        public override void ParseData(string Message)
        {
            Status = Message.Substring(3, 2);
        }

        public string Status
        {
            get {return m_Status;}
            set {m_Status = value;}
        }
    }

    public class GetInformation : ResponseBase
    {
        private string m_SerialNumber;
        private string m_VersionNumber;
        private string m_Response;

        public GetInformation(string Message) : base(Message)
        {
        }

        public override void ParseData(string Message)
        {
            // Fixed layout: one response character at offset 3, an eight-character serial number
            // at offsets 4 to 11, and the version as everything from offset 12 on.
            Response = Message.Substring(3, 1);

            SerialNumber = Message.Substring(4, 8);

            VersionNumber = Message.Substring(12);
        }

        public string SerialNumber
        {
            get {return m_SerialNumber;}
            set {m_SerialNumber = value;}
        }
        public string VersionNumber
        {
            get {return m_VersionNumber;}
            set {m_VersionNumber = value;}
        }
        public string Response
        {
            get {return m_Response;}
            set {m_Response = value;}
        }
    }
}
