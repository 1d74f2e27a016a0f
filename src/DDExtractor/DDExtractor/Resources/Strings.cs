/*
 * The {n} placeholders are filled by string.Format in the message and exception constructors, so a
 * template and its caller must agree on the count and order of arguments. ContainerToWriteNotFound
 * has no placeholder and is used by the exception; WriteToEntityCopy takes the container name.
 */
namespace torneTec.SystemDesk.Components.DDExtractor.Resources
{
    /// <summary>
    /// The texts of the DDExtractor's messages and exceptions.
    /// </summary>
    public static class Strings
    {
        public const string DDObjectNotFound = "The DD object with the ID {0} was not found in the Data Dictionary.";
        public const string ExtractElementNotSuccessful = "'{0}' was not extracted to the variable description: {1}: {2}";
        /// <summary>
        /// {0} is the module name and {1} is the module link, in the order that
        /// OsConfigNotSupportedErrorMessage passes them.
        /// </summary>
        public const string OsConfigNotSupported = "The OS configuration '{0}' {1} is not supported: no wrapper exists for its module definition.";
        public const string WriteToEntityCopy = "The ECU configuration container '{0}' to write the protection mechanism to was not found.";
        public const string ContainerToWriteNotFound = "The ECU configuration container to write the protection mechanism to was not found.";
        public const string ProtectedEntityNotAvailable = "The protected entity of the exclusive area or inter-runnable variable is not available.";
    }
}
