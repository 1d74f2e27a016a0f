using System;
using torneTec.SystemDesk.Components.DDExtractor.Resources;
using torneTec.SystemDesk.Entities.EcuConfigurations.Core;

namespace torneTec.SystemDesk.Components.DDExtractor.Exceptions
{
    /// <summary>
    /// Thrown when an extractor's DD ID names no DD object of the expected kind.
    /// </summary>
    public class DDObjectNotFoundException : Exception
    {
        public DDObjectNotFoundException(uint ddID)
            : base(string.Format(Strings.DDObjectNotFound, ddID))
        {
        }
    }

    /// <summary>
    /// Thrown when the ECU configuration container to write to can't be found.
    /// </summary>
    public class WriteToEntityCopyException : Exception
    {
        public WriteToEntityCopyException(EcuConfigurationContainer container)
            : base(Strings.ContainerToWriteNotFound)
        {
        }
    }

    /// <summary>
    /// Thrown when the container has no protected entity.
    /// </summary>
    public class ProtectedEntityNotAvailableException : Exception
    {
        public ProtectedEntityNotAvailableException()
            : base(Strings.ProtectedEntityNotAvailable)
        {
        }
    }
}
