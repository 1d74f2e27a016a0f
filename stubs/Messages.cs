// Stand-in for the host program's message service (torneTec.SystemDesk.Core, CmnEcuConfigBaseServices.Messages):
// Submit() records a message where the host can read it, Display() prints it.
using System;
using System.Collections.Generic;

namespace torneTec.SystemDesk.Core
{
    public enum MessageSeverity
    {
        Error,
        Warning,
    }

    public class MessageBase
    {
        /// <summary>Every submitted message, in order; the host reads (and clears) it.</summary>
        public static readonly List<MessageBase> Submitted = new List<MessageBase>();

        public MessageBase(MessageSeverity severity, string text)
        {
            Severity = severity;
            Text = text;
        }

        public MessageSeverity Severity { get; }

        public string Text { get; }

        public MessageBase Submit()
        {
            Submitted.Add(this);
            return this;
        }

        public void Display()
        {
            Console.WriteLine(ToString());
        }

        public override string ToString()
        {
            return Severity + ": " + Text;
        }
    }

    public static class MessageForwarder
    {
        /// <summary>Encodes a link to an entity that a message text can carry.</summary>
        public static string EncodeParameterLinkInfo(string parameterName, object entity)
        {
            return "{" + parameterName + ":" + entity + "}";
        }
    }

    public static class EnvironmentManager
    {
        public static string ApplicationType { get; set; }

        public static string ProjectRoot { get; set; }
    }
}

namespace torneTec.CmnEcuConfigBaseServices.Messages
{
    using torneTec.SystemDesk.Core;

    public interface IMessage
    {
        MessageBase ToRawMessage();
    }

    public class Message : IMessage
    {
        private readonly string text;

        public Message(string text)
        {
            this.text = text;
        }

        public MessageBase ToRawMessage()
        {
            return new MessageBase(MessageSeverity.Error, text);
        }
    }
}
