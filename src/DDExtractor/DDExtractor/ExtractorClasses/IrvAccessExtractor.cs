/*
 * Maps the kind of a protection mechanism read from the DD source onto the implementation settings
 * of an RTE inter-runnable variable. Extract opens the protection mechanism identified by DDID and
 * reads its kind. Depending on that kind, it sets the implementation mechanism, the OS interrupt
 * blocking method and the OS resource reference on the variable held as Entity. Only the PCP kind
 * looks up an OS resource, by name, in the OS configuration passed in; every other kind clears
 * that reference.
 */
namespace torneTec.SystemDesk.Components.DDExtractor
{
    using dsdddotnetapi;
    using torneTec.SystemDesk.Components.RteGenerationController.ExportedTypes;

    /// <summary>
    /// Extractor for ABSIT RTE interrunnable variable's imlementation mechanism and irv resource reference.
    /// </summary>
    public class IrvAccessExtractor : EntityExtractorBase<IRteInterrunableVariable>
    {
        /// <summary>
        /// The protection mechanism id is kept as DDID, which Extract uses to open the DD object,
        /// while the variable path is handed to the base class.
        /// </summary>
        public IrvAccessExtractor(uint ddProtectionMechanism, string irvVariablePath)
            : base(null, irvVariablePath, true)
        {
            this.DDID = ddProtectionMechanism;
        }

        public override void Extract(
            IRte rteConfig,
            IOs osConfig)
        {
            // Opens the protection mechanism by the stored DDID and passes its handle to
            // CheckDDHandle before any property is read.
            DSCDDProtectionMechanism protectionMechanism = new DSCDDProtectionMechanism(this.DDID);
            CheckDDHandle(protectionMechanism.Handle);

            IRteInterrunableVariable interrunnableVariable = this.Entity;
            // Casting the kind to int lets the raw value -1 share a case with the named kinds
            // below.
            int value = (int)GetDDProperty<ProtectionMechanismKindEnum>(protectionMechanism.GetKind);
            switch (value)
            {
                // A raw -1 and the OS resource kind are treated alike: implementation mechanism
                // None, blocking method None and no resource reference.
                case -1:
                case (int)ProtectionMechanismKindEnum.PM_KIND_OS_RESOURCE:
                    {
                        // Each setter in this switch is called only when the value differs, so a
                        // variable that already matches is not written to.
                        if (interrunnableVariable.IrvImplMechanism != EnumIrvImplMechanism.None)
                        {
                            interrunnableVariable.IrvImplMechanism =
                                EnumIrvImplMechanism.None;
                        }

                        if (interrunnableVariable.RteOsInterruptBlockingMethod
                            != EnumRteOsInterruptBlockingMethod.None)
                        {
                            interrunnableVariable.RteOsInterruptBlockingMethod =
                                EnumRteOsInterruptBlockingMethod.None;
                        }

                        interrunnableVariable.RteIrvOsResourceRef = null;
                        return;
                    }

                // The interrupts kind gives mechanism None with blocking method
                // UninterruptibleMemoryAccesses and no resource reference.
                case (int)ProtectionMechanismKindEnum.PM_KIND_INTERRUPTS:
                    {
                        if (interrunnableVariable.IrvImplMechanism
                            != EnumIrvImplMechanism.None)
                        {
                            interrunnableVariable.IrvImplMechanism =
                                EnumIrvImplMechanism.None;
                        }

                        if (interrunnableVariable.RteOsInterruptBlockingMethod
                            != EnumRteOsInterruptBlockingMethod.UninterruptibleMemoryAccesses)
                        {
                            interrunnableVariable.RteOsInterruptBlockingMethod
                                = EnumRteOsInterruptBlockingMethod.UninterruptibleMemoryAccesses;
                        }

                        interrunnableVariable.RteIrvOsResourceRef = null;
                        return;
                    }

                // All-interrupt suspension gives blocking method AllIntsSuspension, again with
                // mechanism None and no resource reference.
                case (int)ProtectionMechanismKindEnum.PM_KIND_ALL_INTS_SUSPENSION:
                    {
                        if (interrunnableVariable.IrvImplMechanism
                            != EnumIrvImplMechanism.None)
                        {
                            interrunnableVariable.IrvImplMechanism =
                                EnumIrvImplMechanism.None;
                        }

                        if (interrunnableVariable.RteOsInterruptBlockingMethod
                             != EnumRteOsInterruptBlockingMethod.AllIntsSuspension)
                        {
                            interrunnableVariable.RteOsInterruptBlockingMethod
                                = EnumRteOsInterruptBlockingMethod.AllIntsSuspension;
                        }

                        interrunnableVariable.RteIrvOsResourceRef = null;
                        return;
                    }

                // PCP is the only kind that leaves the blocking method as it was and keeps a
                // resource reference.
                case (int)ProtectionMechanismKindEnum.PM_KIND_PCP:
                    {
                        if (interrunnableVariable.IrvImplMechanism
                            != EnumIrvImplMechanism.Pcp)
                        {
                            interrunnableVariable.IrvImplMechanism =
                                EnumIrvImplMechanism.Pcp;
                        }

                        // The resource is taken only when the reference read reports err 0 and an
                        // OS resource with the same name exists; otherwise the earlier
                        // RteIrvOsResourceRef stays as it was rather than being cleared.
                        ushort err = 0;
                        DSCDDResource ddResource = protectionMechanism.GetResourceRefTarget(ref err);
                        if (err == 0)
                        {
                            IOsResource osResource = osConfig.OsResource.GetContainerByName(ddResource.Name);
                            if (osResource != null)
                            {
                                // The reference is stored as the string form of the OS resource
                                // container.
                                interrunnableVariable.RteIrvOsResourceRef = osResource.ToString();
                            }
                        }

                        return;
                    }

                // The compiler kind sets mechanism CompilerUninterruptibleMemoryAccess and does
                // not touch the blocking method.
                case (int)ProtectionMechanismKindEnum.PM_KIND_COMPILER:
                    {
                        if (interrunnableVariable.IrvImplMechanism
                            != EnumIrvImplMechanism.CompilerUninterruptibleMemoryAccess)
                        {
                            interrunnableVariable.IrvImplMechanism =
                                EnumIrvImplMechanism.CompilerUninterruptibleMemoryAccess;
                        }

                        interrunnableVariable.RteIrvOsResourceRef = null;
                        return;
                    }

                // The custom kind sets mechanism Custom and likewise leaves the blocking method
                // alone.
                case (int)ProtectionMechanismKindEnum.PM_KIND_CUSTOM:
                    {
                        if (interrunnableVariable.IrvImplMechanism
                            != EnumIrvImplMechanism.Custom)
                        {
                            interrunnableVariable.IrvImplMechanism =
                                EnumIrvImplMechanism.Custom;
                        }

                        interrunnableVariable.RteIrvOsResourceRef = null;
                        return;
                    }

                // Any other kind only clears the resource reference; the mechanism and the
                // blocking method keep their earlier values.
                default:
                    {
                        interrunnableVariable.RteIrvOsResourceRef = null;
                        break;
                    }
            }
        }
    }
}
