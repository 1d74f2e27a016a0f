/*
 * Repeats the component start-up of the component test, then loads a DD and an ECU configuration
 * from XML text and offers lookups into the loaded result. A test builds one Host per scenario,
 * registers extractors on Part, calls Extract, and then reads containers, parameters, references
 * and submitted messages. The submitted-message list is static and shared by all hosts, so
 * construction clears it after loading.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using dsdddotnetapi;
using torneTec.CmnEcuConfigBaseServices.Messages;
using torneTec.SystemDesk.ComponentFoundation;
using torneTec.SystemDesk.Components;
using torneTec.SystemDesk.Components.DDExtractor.Internal;
using torneTec.SystemDesk.Components.RteGenerationController.ExportedTypes;
using torneTec.SystemDesk.Components.RteView.RteViewEntities;
using torneTec.SystemDesk.Components.VariableDescriptionServices.ExportedTypes;
using torneTec.SystemDesk.Core;
using torneTec.SystemDesk.Entities.EcuConfigurations;
using torneTec.SystemDesk.Entities.EcuConfigurations.Core;
using torneTec.SystemDesk.Libraries.EcuConfigurationServices.WrapperEntityImportExport;
using torneTec.SystemDesk.Libraries.EcuConfigurationServices.WrapperEntityImportExport.ImportExport;

namespace DDExtractor.Tests
{
    /// <summary>Plays the host for a test: a started component, a DD and an ECU configuration given as XML text.</summary>
    internal sealed class Host
    {
        public readonly DDExtractorPart Part;
        public readonly VariableDescriptionService Service = new VariableDescriptionService();
        public readonly EcuConfiguration Ecu;

        public Host(string dd, string ecu)
        {
            var component = new DDExtractorComponent();
            component.Initialize();
            var hostPort = new MultiPort("ppSystemModellerServices");
            hostPort.AddService(typeof(IVariableDescriptionServices), Service);
            component.RpSystemModellerServices.Connect(hostPort);
            component.ConnectRequired();
            Part = (DDExtractorPart)component.PpDDExtractor.GetService(typeof(torneTec.SystemDesk.Components.DDExtractor.IDDExtractor));

            DdCDD.Load(Write(dd));
            Ecu = EcuConfiguration.Load(Write(ecu));
            // Cleared after both loads, so Messages() returns only what happens from here on,
            // mainly what Extract submits, and nothing left by loading or by an earlier host.
            MessageBase.Submitted.Clear();
        }

        public ModuleConfiguration Module(string name) => Ecu.Modules.FirstOrDefault(m => m.Name == name);

        public IRte RteWrapper { get; private set; }

        /// <summary>Wraps the Rte module as the host does and runs Extract.</summary>
        public void Extract()
        {
            List<IMessage> messages;
            var rte = Module("Rte");
            // RteWrapper is replaced on each call and the generator's messages are ignored, so
            // after a second Extract a test reads only the wrapper of the latest run.
            RteWrapper = (IRte)WrapperGenerator.CreateNewModuleClass(rte.DefinitionFilename, rte.DefinitionReference, typeof(IRte), null, out messages);
            EntityImport.Import(rte, RteWrapper, true);
            // Module uses FirstOrDefault, so Os or SchM is passed as null when the ECU text has no
            // module of that name. The base-type list is always empty here.
            Part.Extract(RteWrapper, rte, Module("Os"), Module("SchM"), new List<RteBaseType>());
        }

        public static uint Dd(string path) => DdCDD.Find(path);

        /// <summary>
        /// An explicit cast of a null result stays null, which lets tests assert that a container
        /// was removed.
        /// </summary>
        public EcuConfigurationContainer Container(string path) => (EcuConfigurationContainer)EntityImportExportBase.ResolveReference(Ecu, path);

        /// <summary>
        /// Matches on '/' plus the name, so 'Description' does not match a definition ending in
        /// 'OsDescription'. Returns null when nothing matches and throws when more than one
        /// parameter matches.
        /// </summary>
        public string Param(string path, string name) => Container(path).ParameterValues.SingleOrDefault(p => p.DefinitionReference.EndsWith("/" + name))?.Value;

        /// <summary>
        /// Keeps the container's order of the matching references and returns their target paths.
        /// </summary>
        public List<string> Refs(string path, string name) => Container(path).ReferenceValues.Where(r => r.DefinitionReference.EndsWith("/" + name)).Select(r => r.ValueReference.Path).ToList();

        public static List<string> Messages() => MessageBase.Submitted.Select(m => m.Text).ToList();

        private static string Write(string xml)
        {
            // Each call writes to a fresh temporary file, so the DD text and the ECU text of one
            // host never share a path.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, xml);
            return path;
        }
    }
}
