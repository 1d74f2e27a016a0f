/*
 * Maps one protection mechanism object onto the configuration container that an entity reference
 * string points to. The mechanism is read through its DDID, and the reference string in Entity is
 * resolved against the owner's ECU configuration. Among that container's reference values, the
 * first whose definition reference ends with the subclass-supplied suffix must point to a
 * protected entity. The mechanism kind then decides which of three abstract setters are called:
 * implementation mechanism, OS blocking method or OS resource reference. Subclasses decide how
 * those values are written. If a lookup fails, an error message is submitted, and also displayed
 * in interactive runs, before an exception is thrown.
 */
using torneTec.SystemDesk.Components.RteGenerationController.ExportedTypes;
using torneTec.SystemDesk.Components.RteView.RteViewEntities;
using torneTec.SystemDesk.Core;
using torneTec.SystemDesk.Entities.EcuConfigurations;
using torneTec.SystemDesk.Entities.EcuConfigurations.Core;

namespace torneTec.SystemDesk.Components.DDExtractor
{
    using System;
    using System.Linq;

    using dsdddotnetapi;

    using torneTec.SystemDesk.DDExtractor.Messages;
    using torneTec.SystemDesk.Entities.EntityFoundation.Core;
    using torneTec.SystemDesk.Libraries.EcuConfigurationServices.WrapperEntityImportExport.ImportExport;

    public abstract class DDProtectionMechanismExtractorBase : EntityExtractorBase<string>
    {
        /// <summary>
        /// Suffix tested with EndsWith against the definition references of the target container's
        /// reference values; the first value that matches is taken as the protected-entity
        /// reference.
        /// </summary>
        protected abstract string DefRefForProtectedEntityRef { get; }

        protected DDProtectionMechanismExtractorBase(string protectionPath, object key, bool runsInteractive)
            : base(protectionPath, key, runsInteractive)
        {
        }

        public override void Extract(IRte rteConfig, IOs osConfig)
        {
            var ddProtectionMechanism = new DSCDDProtectionMechanism(DDID);
            // The handle is checked before any getter is called on the mechanism object.
            CheckDDHandle(ddProtectionMechanism.Handle);

            // Entity holds a reference string; any resolved object that is not an
            // EcuConfigurationContainer also becomes null through the "as" cast and takes the
            // error path below.
            var targetExecEntityRef =
                EntityImportExportBase.ResolveReference(Owner.EcuConfiguration, Entity) as EcuConfigurationContainer;

            if (targetExecEntityRef == null)
            {
                // Non-interactive runs only submit the message, while interactive runs also
                // display it; in both cases the exception below follows.
                if (!RunsInteractive)
                {
                    new WriteToEntityCopyErrorMessage(Entity ?? string.Empty).Submit();
                }
                else
                {
                    new WriteToEntityCopyErrorMessage(Entity ?? string.Empty).Submit().Display();
                }

                throw new DDExtractor.Exceptions.WriteToEntityCopyException(targetExecEntityRef);
            }

            var refValue = targetExecEntityRef.ReferenceValues.FirstOrDefault(p => p.DefinitionReference.EndsWith(DefRefForProtectedEntityRef));

            // A missing reference value and a reference without a resolved target are both treated
            // as an unavailable protected entity.
            if (refValue == null || refValue.ValueReference.TargetObject == null)
            {
                if (! RunsInteractive)
                    {
                        new ProtectedEntityNotAvailableErrorMessage().Submit();
                    }
                    else
                    {
                        new ProtectedEntityNotAvailableErrorMessage().Submit().Display();
                    }

                throw new DDExtractor.Exceptions.ProtectedEntityNotAvailableException();
            }

            // None maps to GlobalInterruptLock, both AR2 interrupt kinds and OsResource_AR2 map to
            // OsBlocking plus a blocking method, and OsResource_AR3 maps to OsResource; Reentrancy
            // and unlisted kinds leave the container unchanged.
            switch (GetDDProperty<ProtectionMechanismKindEnum>(ddProtectionMechanism.GetKind))
            {
                case ProtectionMechanismKindEnum.None:
                    SetImplMechanism(targetExecEntityRef, EnumExclusiveAreaImplMechanism.GlobalInterruptLock);
                    break;
                case ProtectionMechanismKindEnum.Reentrancy:

                    // nothing parameterizable
                    break;
                case ProtectionMechanismKindEnum.OsIntLock_AR2:
                    SetImplMechanism(targetExecEntityRef, EnumExclusiveAreaImplMechanism.OsBlocking);
                    SetOsBlockingMethod(targetExecEntityRef, EnumRteOsInterruptBlockingMethod.OsIntLock);
                    break;
                case ProtectionMechanismKindEnum.OsIntLow_AR2:
                    SetImplMechanism(targetExecEntityRef, EnumExclusiveAreaImplMechanism.OsBlocking);
                    SetOsBlockingMethod(targetExecEntityRef, EnumRteOsInterruptBlockingMethod.OsIntLow);
                    break;
                case ProtectionMechanismKindEnum.OsResource_AR3:
                    SetImplMechanism(targetExecEntityRef, EnumExclusiveAreaImplMechanism.OsResource);
                    ushort errorCode = 0;
                    var ddObject = ddProtectionMechanism.GetResourceRefTarget(ref errorCode);
                    // A nonzero error code keeps the OsResource mechanism already set but writes
                    // no resource reference.
                    if (errorCode == 0)
                    {
                        String name = GetDDProperty<String>(ddObject.GetName);
                        // FindOSResource can return null, and that null is passed unchanged to
                        // SetOsResourceRef.
                        EcuConfigurationContainer osResource = FindOSResource(name);
                        SetOsResourceRef(targetExecEntityRef, osResource);
                    }
                    
                    break;
                case ProtectionMechanismKindEnum.OsResource_AR2:
                    SetImplMechanism(targetExecEntityRef, EnumExclusiveAreaImplMechanism.OsBlocking);
                    SetOsBlockingMethod(targetExecEntityRef, EnumRteOsInterruptBlockingMethod.DirectAPIModifications);
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// Takes the first module whose definition reference ends with "Os", then the first of its
        /// containers whose definition ends with "OsResource" and whose Name equals the given name
        /// exactly; returns null when either lookup finds nothing.
        /// </summary>
        private EcuConfigurationContainer FindOSResource(String name)
        {
            var ecuConfiguration = Owner.EcuConfiguration;
            var osModuleConfiguration = ecuConfiguration.Modules.FirstOrDefault(p => p.DefinitionReference.EndsWith("Os"));
            return osModuleConfiguration?.Container.FirstOrDefault(p => p.DefinitionReference.EndsWith("OsResource") && p.Name == name);
        }


        /// <summary>
        /// The enum parameters are typed as Enum, so each subclass converts the passed values into
        /// its own container parameters.
        /// </summary>
        protected abstract void SetImplMechanism(EcuConfigurationContainer rteConfigEntity, Enum implMechanism);

        protected abstract void SetOsBlockingMethod(EcuConfigurationContainer rteConfigEntity, Enum blockingMethod);

        protected abstract void SetOsResourceRef(EcuConfigurationContainer rteConfigEntity, EcuConfigurationContainer osResource);
    }

    
}
