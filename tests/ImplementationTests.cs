/*
 * Tests how Extract fills the implementation side of the Rte and SchM modules. It covers the
 * software components and implementations Extract creates, the object files it lists as generated
 * code, and the memory sections it builds from DD memory classes. Every test uses the same minimal
 * ECU text and varies only the DD and the extractors registered on the part. Two tests run Extract
 * twice, to pin down what a repeated run reuses and what it renews.
 */
using System.IO;
using System.Linq;
using torneTec.CmnEcuConfigBaseServices;
using torneTec.SystemDesk.Components.RteView.RteViewEntities;
using torneTec.SystemDesk.Core;
using torneTec.SystemDesk.Entities.SoftwareSystems.CalMeas;
using torneTec.SystemDesk.Entities.SoftwareSystems.Implementation;
using torneTec.SystemDesk.Entities.SoftwareSystems.SoftwareComponent;
using Xunit;

namespace DDExtractor.Tests
{
    public class ImplementationTests
    {
        /// <summary>
        /// Only module names and definitions. The components, implementations and descriptions that
        /// the assertions read are all added by Extract.
        /// </summary>
        private const string Ecu =
            "<EcuConfiguration><Module Name='Os' Definition='/A/Os'/><Module Name='Rte' Definition='/A/Rte'/><Module Name='SchM' Definition='/A/SchM'/></EcuConfiguration>";

        [Fact]
        public void RteAndSchMGetComponentsWithImplementationsThatASecondExtractReuses()
        {
            var host = new Host("<Pool Name='P'/>", Ecu);

            host.Extract();

            // Both implementations are kept so that, after the second Extract, they can be
            // compared by reference.
            ImplementationEntityValue rte = host.Module("Rte").ModuleDescription, schM = host.Module("SchM").ModuleDescription;
            Assert.Equal(new[] { "RteSwc", "SchMSwc" }, host.Ecu.EcuSWComposition.Components.Select(c => c.Name));
            Assert.Equal("/RteSwc/InternalBehaviour/Implementation", rte.QualifiedName.FullPath);
            Assert.Equal("/SchMSwc/InternalBehaviour/Implementation", schM.QualifiedName.FullPath);
            Assert.Equal(rte.QualifiedName.FullPath, ((Module)host.RteWrapper).ImplementationRef.FullPath);
            // Single() requires exactly one mapping table in the variable description service, and
            // its root must be the Rte component.
            Assert.Equal("RteSwc", host.Service.MappingTables.Single().Value.RootNode.Name);

            var rteSwc = (AtomicSoftwareComponentValue)host.Ecu.EcuSWComposition.Components[0];
            // The library link is set before the second run, so the test can see that Extract
            // resets it on the component it reuses.
            rteSwc.HasLibraryLink = true;
            host.Extract();

            // Still two components and the very same implementation objects: the second run reuses
            // them instead of creating new ones.
            Assert.Equal(2, host.Ecu.EcuSWComposition.Components.Count);
            Assert.Same(rte, host.Module("Rte").ModuleDescription);
            Assert.Same(schM, host.Module("SchM").ModuleDescription);
            Assert.False(rteSwc.HasLibraryLink);
        }

        [Fact]
        public void GeneratedFilesBecomeRelativeUrisOfObjectFilesAndTheWorkingDirectoryIsSet()
        {
            var host = new Host(
                "<Pool Name='P'><Subsystem Name='Rte'><Module Name='M1'><ModuleInfo Name='I'><FileInfo Name='c' FileName='Rte.c' FileType='DSC_FT_SOURCE'/>"
                + "<FileInfo Name='o' FileName='Rte.o' FileType='DSC_FT_OBJECT'/></ModuleInfo></Module>"
                + "<Module Name='M2'><ModuleInfo Name='I'><FileInfo Name='o' FileName='Rte_Cbk.o' FileType='DSC_FT_OBJECT'/></ModuleInfo></Module></Subsystem></Pool>",
                Ecu);
            // Only the Rte subsystem is registered, against the Rte module. SchM gets no
            // generated-files extractor, so its implementation is expected to end up with no code
            // descriptors.
            host.Part.AddGeneratedFilesExtractor(Host.Dd("/P/Rte"), host.Module("Rte"));
            string currentDirectory = Directory.GetCurrentDirectory();
            // The URIs are expected to carry this application type as their tool name. The working
            // directory is expected to be the current directory relative to the project root,
            // which is set to its parent: for a current directory of /x/bin the root is /x and the
            // expected value is bin.
            EnvironmentManager.ApplicationType = "SystemDesk";
            EnvironmentManager.ProjectRoot = Path.GetDirectoryName(currentDirectory);
            try
            {
                host.Extract();
            }
            finally
            {
                // Reset in finally, so later tests see no application type even when Extract
                // throws.
                EnvironmentManager.ApplicationType = null;
            }

            var implementation = host.Module("Rte").ModuleDescription;
            var descriptor = implementation.CodeDescriptors.Single();
            Assert.Equal(new[] { "GeneratedFiles", "GeneratedCode" }, new[] { descriptor.Name, descriptor.CodeType.ToString() });
            // Only the DSC_FT_OBJECT entries appear, gathered from both DD modules in DD order.
            // The Rte.c source entry is left out.
            Assert.Equal(new[] { "Rte.o", "Rte_Cbk.o" }, descriptor.CodeFileURIs.Select(u => u.URIdentifier.OriginalString));
            Assert.All(descriptor.CodeFileURIs, u => Assert.Equal("SystemDesk", u.Tool.Name));
            Assert.Equal(Path.GetFileName(currentDirectory), implementation.IdeProjectConfigData.WorkingDirectory);
            Assert.Empty(host.Module("SchM").ModuleDescription.CodeDescriptors);
        }

        [Fact]
        public void MemorySectionsGoToTheirModulesImplementationWithTheirTypeAndAreRenewedEmptyWithoutExtractors()
        {
            var host = new Host(
                "<Pool Name='P'><FunctionClass Name='RTE_CODE' Module='Rte' SectionName='.text' Alignment='4' Description='code'/><FunctionClass Name='SCHM_CODE' Module='SchM_Os'/>"
                + "<VariableClass Name='CONST' Const='true'/><VariableClass Name='INIT' InitAtDefinition='true'/><VariableClass Name='NOINIT'/></Pool>",
                Ecu);
            var swAddrMethod = new SwAddrMethod();
            // Only RTE_CODE gets an SwAddrMethod wrapper. The other four classes are registered
            // with null and still produce sections.
            host.Part.AddMemorySectionExtractor(Host.Dd("/P/RTE_CODE"), new RteSwAddrMethod { SystemDeskEntity = new SwAddrMethodValue { LibraryElementLink = swAddrMethod }, Description = "d" });
            foreach (string memoryClass in new[] { "SCHM_CODE", "CONST", "INIT", "NOINIT" })
            {
                host.Part.AddMemorySectionExtractor(Host.Dd("/P/" + memoryClass), null);
            }

            host.Extract();

            var rteSections = host.Module("Rte").ModuleDescription.ResourceConsumption.MemorySections;
            // RTE_CODE ends up in Rte and SCHM_CODE, whose Module is 'SchM_Os', in SchM, while the
            // variable classes, which have no Module attribute, go to Rte. Section types follow
            // the flags: Const='true' gives Const, InitAtDefinition='true' gives Values, and
            // neither gives ValuesUninit.
            Assert.Equal(
                new[] { "RTE_CODE Code", "CONST Const", "INIT Values", "NOINIT ValuesUninit" },
                rteSections.Select(s => s.Name + " " + s.SectionType));
            // Section name, alignment and description come from the DD function class. The
            // SwAddrMethod's library link and description come from the wrapper passed at
            // registration.
            Assert.Equal(new object[] { ".text", 4, "code", swAddrMethod, "d" }, new object[] { rteSections[0].SectionName, rteSections[0].Alignment, rteSections[0].Description, rteSections[0].SwAddrMethods[0].LibraryElementLink, rteSections[0].SwAddrMethods[0].Description });
            Assert.Equal("SCHM_CODE Code", host.Module("SchM").ModuleDescription.ResourceConsumption.MemorySections.Select(s => s.Name + " " + s.SectionType).Single());

            // A second Extract with no new registrations is expected to leave both section lists
            // empty, so sections are rebuilt on each run rather than kept.
            host.Extract();

            Assert.Empty(host.Module("Rte").ModuleDescription.ResourceConsumption.MemorySections);
            Assert.Empty(host.Module("SchM").ModuleDescription.ResourceConsumption.MemorySections);
        }
    }
}
