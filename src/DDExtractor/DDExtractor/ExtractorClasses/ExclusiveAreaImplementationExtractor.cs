/*
 * For one RTE exclusive area, reads the kind of a protection mechanism identified by DDID. If the
 * mechanism is protected by an OS resource (OsResource_AR3), it writes the textual form of the
 * matching OS resource container into the area's OsResource reference. Any other kind clears that
 * reference.
 */
namespace torneTec.SystemDesk.Components.DDExtractor
{
    using dsdddotnetapi;

    using torneTec.SystemDesk.Components.RteGenerationController.ExportedTypes;
    using torneTec.SystemDesk.Components.RteView.RteViewEntities;

    public class ExclusiveAreaImplementationExtractor : EntityExtractorBase<IExclusiveAreaImplementation>
    {
        /// <summary>
        /// The exclusive area is passed to the base as key, and the run is marked interactive; the
        /// mechanism handle is stored in DDID for Extract.
        /// </summary>
        public ExclusiveAreaImplementationExtractor(uint ddProtectionMechanism, RteExclusiveArea ea)
            : base(null, ea, true)
        {
            DDID = ddProtectionMechanism;
        }

        public override void Extract(IRte rteConfig, IOs osConfig)
        {
            var ddProtectionMechanism = new DSCDDProtectionMechanism(DDID);
            CheckDDHandle(ddProtectionMechanism.Handle);

            var exclusiveAreaImplementation = Entity;

            var kind = GetDDProperty<ProtectionMechanismKindEnum>(ddProtectionMechanism.GetKind);
            if (kind == ProtectionMechanismKindEnum.OsResource_AR3)
            {
                // OsResource protection?
                // then a OsResource reference (textual) must be set
                ushort errorCode = 0;
                DSCDDResource ddObject = ddProtectionMechanism.GetResourceRefTarget(ref errorCode);

                // If the resource target cannot be read, or no container has that name, the
                // existing reference is left as it was rather than cleared.
                if (errorCode == 0)
                {
                    // The resource container is looked up by the resource object's name within
                    // osConfig's OsResource containers.
                    var osResource = osConfig.OsResource.GetContainerByName(ddObject.Name);

                    if (osResource != null)
                    {
                        exclusiveAreaImplementation.RteExclusiveAreaOsResourceRef = osResource.ToString();
                    }
                }
            }
            else
            {
                exclusiveAreaImplementation.RteExclusiveAreaOsResourceRef = null;
            }
        }
    }
}
