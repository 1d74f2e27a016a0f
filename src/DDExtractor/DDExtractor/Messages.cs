/*
 * Each class is a MessageBase with a fixed severity and a text made by formatting a Strings
 * template with its constructor arguments. The not-found message takes the DD ID as a string,
 * while the matching exception takes a uint. Only the output-side message for the missing write
 * container carries the container name; the exception drops it.
 */
using torneTec.SystemDesk.Components.DDExtractor.Resources;
using torneTec.SystemDesk.Core;

namespace torneTec.SystemDesk.DDExtractor.Messages
{
    public class DDObjectNotFoundErrorMessage : MessageBase
    {
        public DDObjectNotFoundErrorMessage(string ddID)
            : base(MessageSeverity.Error, string.Format(Strings.DDObjectNotFound, ddID))
        {
        }
    }

    public class ExtractElementNotSuccessfulWarningMessage : MessageBase
    {
        /// <summary>
        /// The arguments fill the template's placeholders in order: objectName becomes {0},
        /// propertyName becomes {1} and reason becomes {2}.
        /// </summary>
        public ExtractElementNotSuccessfulWarningMessage(string objectName, string propertyName, string reason)
            : base(MessageSeverity.Warning, string.Format(Strings.ExtractElementNotSuccessful, objectName, propertyName, reason))
        {
        }
    }

    public class OsConfigNotSupportedErrorMessage : MessageBase
    {
        public OsConfigNotSupportedErrorMessage(string moduleName, string moduleLink)
            : base(MessageSeverity.Error, string.Format(Strings.OsConfigNotSupported, moduleName, moduleLink))
        {
        }
    }

    public class WriteToEntityCopyErrorMessage : MessageBase
    {
        public WriteToEntityCopyErrorMessage(string entity)
            : base(MessageSeverity.Error, string.Format(Strings.WriteToEntityCopy, entity))
        {
        }
    }

    public class ProtectedEntityNotAvailableErrorMessage : MessageBase
    {
        public ProtectedEntityNotAvailableErrorMessage()
            : base(MessageSeverity.Error, Strings.ProtectedEntityNotAvailable)
        {
        }
    }
}
