/*
 * Turns a DD function class or variable class into a memory section on a resource consumption
 * entry. The object named by DDID is tried first as a function class and, if that handle is not
 * valid, as a variable class; GetModule and Extract both follow this order. Extract adds a section
 * only when the entity is a ResourceConsumptionValue and no section of the same name exists yet.
 * It then fills the section's type, section name, alignment and description, and attaches an
 * allowed SwAddrMethod if the RTE view entity carries one. An existing section with that name is
 * left entirely unchanged.
 */
namespace torneTec.SystemDesk.Components.DDExtractor
{
    using System.Linq;

    using dsdddotnetapi;

    using torneTec.SystemDesk.Components.RteView.RteViewEntities;
    using torneTec.SystemDesk.Entities.SoftwareSystems.CalMeas;
    using torneTec.SystemDesk.Entities.SoftwareSystems.Implementation;

    /// <summary>
    /// Specialized extractor class for extracting memory section values
    /// </summary>
    public class MemorySectionExtractor : EntityExtractorBase<object>
    {
        /// <summary>
        /// The RteSwAddrMethod passed here is read back later as RteViewEntity to find the
        /// SwAddrMethod to attach to the section.
        /// </summary>
        public MemorySectionExtractor(uint DDID, RteSwAddrMethod swAddrMethode)
        : base(null, swAddrMethode, false)
        {
            this.DDID = DDID;
        }

        /// <summary>
        /// Returns the module name of the function class, or of the variable class when the
        /// function class handle is invalid; if neither handle is valid the result is an empty
        /// string.
        /// </summary>
        public string GetModule()
        {
            string moduleName = string.Empty;
            DSCDDFunctionClass ddFunClass = new DSCDDFunctionClass(this.DDID);
            if (ddFunClass.Handle != DdCDDConstants._NOT_A_DDHANDLE)
            {
                ddFunClass.GetModule(ref moduleName);
            }
            else
            {
                DSCDDVariableClass ddVarClass = new DSCDDVariableClass(this.DDID);

                if (ddVarClass.Handle != DdCDDConstants._NOT_A_DDHANDLE)
                {
                    ddVarClass.GetModule(ref moduleName);
                }
            }

            return moduleName;
        }

        public override void Extract(
            IRte rteConfig,
            IOs osConfig)
        {
            // If the entity is not a ResourceConsumptionValue, Extract does nothing.
            ResourceConsumptionValue memoryBank = this.Entity as ResourceConsumptionValue;

            if (memoryBank != null)
            {
                DSCDDFunctionClass ddFunClass = new DSCDDFunctionClass(this.DDID);
                if (ddFunClass.Handle != DdCDDConstants._NOT_A_DDHANDLE)
                {
                    // Sections are matched by name only, so a second extraction of the same
                    // function class finds this section and adds nothing.
                    MemorySectionValue memSection = memoryBank.MemorySections.FirstOrDefault(m => m.Name == ddFunClass.Name);

                    if (memSection == null)
                    {
                        memSection = memoryBank.AddNewMemorySection();
                        memSection.Name = ddFunClass.Name;
                        // Function classes always yield a Code section.
                        memSection.SectionType = MemorySectionType.Code;

                        string sectionName = string.Empty;
                        ddFunClass.GetSectionName(ref sectionName);
                        // Empty section names and descriptions are not written, so the new section
                        // keeps its defaults for them.
                        if (!string.IsNullOrEmpty(sectionName))
                        {
                            memSection.SectionName = sectionName;
                        }

                        // Alignment starts at -1 and is stored only when the read gives a positive
                        // value. A result of 0, or an unchanged -1, leaves the section's alignment
                        // at its default.
                        short alignment = -1;
                        ddFunClass.ReadInt16ScalarFromDDK(
                            "Alignment",
                            ref alignment,
                            0);
                        if (alignment > 0)
                        {
                            memSection.Alignment = alignment;
                        }

                        string desc = string.Empty;
                        ddFunClass.GetDescription(ref desc);
                        if (!string.IsNullOrEmpty(desc))
                        {
                            memSection.Description = desc;
                        }

                        // Are there SwAddrMethod-BSW Extensions?
                        RteSwAddrMethod swAddrMethod = this.RteViewEntity as RteSwAddrMethod;
                        // The SwAddrMethod is reached in two casts: from the RTE view entity to
                        // its SwAddrMethodValue, then from that to the linked library element. A
                        // failed cast at either step attaches nothing.
                        if (swAddrMethod != null && swAddrMethod.SystemDeskEntity != null)
                        {
                            // Get SwAddrMethodValue out of the RteSwAddrMethod
                            SwAddrMethodValue smv = swAddrMethod.SystemDeskEntity as SwAddrMethodValue;
                            SwAddrMethod sm = null;

                            // Get SwAddrMethod out of the SwAddrMethodValue
                            if (smv != null && smv.LibraryElementLink != null)
                            {
                                sm = smv.LibraryElementLink as SwAddrMethod;
                            }

                            // Add allowed SW Addr Method
                            if (sm != null)
                            {
                                memSection.AddNewSwAddrMethod(sm);
                                // The description of the RTE view SwAddrMethod is copied onto the
                                // first entry of the section's SwAddrMethods list.
                                memSection.SwAddrMethods[0].Description = swAddrMethod.Description;
                            }
                        }
                    }
                }
                else
                {
                    // This branch is reached only when the id is not a function class; if it is
                    // not a variable class either, no section is created.
                    DSCDDVariableClass ddVarClass = new DSCDDVariableClass(this.DDID);
                    if (ddVarClass.Handle != DdCDDConstants._NOT_A_DDHANDLE)
                    {
                        MemorySectionValue memSection = memoryBank.MemorySections.FirstOrDefault(m => m.Name == ddVarClass.Name);

                        if (memSection == null)
                        {
                            memSection = memoryBank.AddNewMemorySection();
                            memSection.Name = ddVarClass.Name;

                            // The section type comes from the variable flags: const gives Const,
                            // otherwise initialized at definition gives Values and not initialized
                            // gives ValuesUninit. For example, const false and initialized true
                            // yields Values.
                            bool constant = false;
                            ddVarClass.GetConst(ref constant);

                            if (constant)
                            {
                                memSection.SectionType = MemorySectionType.Const;
                            }
                            else
                            {
                                bool initialized = false;
                                ddVarClass.GetInitAtDefinition(ref initialized);

                                if (!initialized)
                                {
                                    memSection.SectionType = MemorySectionType.ValuesUninit;
                                }
                                else
                                {
                                    memSection.SectionType = MemorySectionType.Values;
                                }
                            }

                            string sectionName = "";
                            ddVarClass.GetSectionName(ref sectionName);
                            if (!string.IsNullOrEmpty(sectionName))
                            {
                                memSection.SectionName = sectionName;
                            }

                            // The same alignment rule applies as for function classes: only
                            // positive values are kept.
                            short alignment = -1;
                            ddVarClass.ReadInt16ScalarFromDDK(
                                "Alignment",
                                ref alignment,
                                0);
                            if (alignment > 0)
                            {
                                memSection.Alignment = alignment;
                            }

                            string desc = string.Empty;
                            ddVarClass.GetDescription(ref desc);
                            if (!string.IsNullOrEmpty(desc))
                            {
                                memSection.Description = desc;
                            }

                            // Are there SwAddrMethod-BSW Extensions?
                            RteSwAddrMethod swAddrMethod = this.RteViewEntity as RteSwAddrMethod;
                            if (swAddrMethod != null && swAddrMethod.SystemDeskEntity != null)
                            {
                                // Get SwAddrMethodValue out of the RteSwAddrMethod
                                SwAddrMethodValue smv = swAddrMethod.SystemDeskEntity as SwAddrMethodValue;
                                SwAddrMethod sm = null;

                                // Get SwAddrMethod out of the SwAddrMethodValue
                                if (smv != null && smv.LibraryElementLink != null)
                                {
                                    sm = smv.LibraryElementLink as SwAddrMethod;
                                }

                                // Add allowed SW Addr Method
                                if (sm != null)
                                {
                                    // Unlike the function class branch, this one copies no
                                    // description onto the added SwAddrMethod.
                                    memSection.AddNewSwAddrMethod(sm);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
