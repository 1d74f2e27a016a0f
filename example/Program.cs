// The host's part: creates DDExtractorComponent, loads the DD and the ECU configuration, registers the extractors
// as the RTE generator does, runs Extract and prints what it wrote.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using dsdddotnetapi;
using torneTec.CmnEcuConfigBaseServices.Messages;
using torneTec.Common.BasicVarDesc;
using torneTec.SystemDesk.ComponentFoundation;
using torneTec.SystemDesk.Components;
using torneTec.SystemDesk.Components.DDExtractor;
using torneTec.SystemDesk.Components.RteGenerationController.ExportedTypes;
using torneTec.SystemDesk.Components.RteView.RteViewEntities;
using torneTec.SystemDesk.Components.VariableDescriptionServices.ExportedTypes;
using torneTec.SystemDesk.Core;
using torneTec.SystemDesk.Entities.EcuConfigurations;
using torneTec.SystemDesk.Entities.EcuConfigurations.Core;
using torneTec.SystemDesk.Entities.EntityFoundation;
using torneTec.SystemDesk.Entities.SoftwareSystems.Implementation;
using torneTec.SystemDesk.Libraries.EcuConfigurationServices.WrapperEntityImportExport;

public static class Program
{
    public static int Main(string[] args)
    {
        // Exactly two arguments are needed, the DD file and the ECU configuration file; any other
        // count prints the usage line and returns exit code 2 before any component is created.
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <dd.xml> <ecu.xml>");
            return 2;
        }

        // The component, started as the host starts it, with the variable-description service connected
        var component = new DDExtractorComponent();
        // The order is: Initialize, connect the required system-modeller port to a host port that
        // offers IVariableDescriptionServices, call ConnectRequired, and only then fetch the
        // IDDExtractor service from the provided port.
        component.Initialize();
        // This same instance is read after Extract, so its MappingTables are how the program sees
        // the variable descriptions produced during extraction.
        var variableDescriptionService = new VariableDescriptionService();
        var hostPort = new MultiPort("ppSystemModellerServices");
        hostPort.AddService(typeof(IVariableDescriptionServices), variableDescriptionService);
        component.RpSystemModellerServices.Connect(hostPort);
        component.ConnectRequired();
        var ddExtractor = (IDDExtractor)component.PpDDExtractor.GetService(typeof(IDDExtractor));

        // The DD is loaded before any call to Objects, which starts from DdCDD.RootHandle.
        DdCDD.Load(args[0]);
        var ecu = EcuConfiguration.Load(args[1]);
        EnvironmentManager.ApplicationType = "SystemDesk";
        // ProjectRoot is the directory that holds the ECU configuration file; for args[1]
        // "cfg/ecu.xml" it is the full path of "cfg".
        EnvironmentManager.ProjectRoot = Path.GetDirectoryName(Path.GetFullPath(args[1]));
        // Each lookup yields null when no module's definition reference ends in that name; the
        // subsystem loop below skips null modules.
        ModuleConfiguration rte = Module(ecu, "Rte"), os = Module(ecu, "Os"), schM = Module(ecu, "SchM");

        List<IMessage> messages;
        // The IRte wrapper is created from the Rte module's definition file and reference, and
        // EntityImport then fills it from the Rte module configuration.
        var rteWrapper = (IRte)WrapperGenerator.CreateNewModuleClass(rte.DefinitionFilename, rte.DefinitionReference, typeof(IRte), null, out messages);
        EntityImport.Import(rte, rteWrapper, true);

        // One extractor per DD object, as the RTE generator registers them
        ddExtractor.Clear();
        // Each ForEach hands every DD object ID of one kind to the one-argument Add overload for
        // that kind.
        Objects(ObjectKindEnum.Event).ForEach(ddExtractor.AddOsEventExtractor);
        Objects(ObjectKindEnum.Counter).ForEach(ddExtractor.AddOsCounterExtractor);
        Objects(ObjectKindEnum.Resource).ForEach(ddExtractor.AddOsResourceExtractor);
        Objects(ObjectKindEnum.Alarm).ForEach(ddExtractor.AddOsAlarmExtractor);
        // A subsystem gets a generated-files extractor only when its DD name equals the name of
        // the Rte or SchM module; for example, a subsystem named like the Rte module is paired
        // with it, and any other subsystem is skipped.
        foreach (uint subsystem in Objects(ObjectKindEnum.Subsystem))
        {
            var module = new[] { rte, schM }.FirstOrDefault(m => m != null && m.Name == new DSCDDObject(subsystem).Name);
            if (module != null)
            {
                ddExtractor.AddGeneratedFilesExtractor(subsystem, module);
            }
        }
        // Function classes and variable classes both get a memory-section extractor, always with a
        // null SwAddrMethod.
        Objects(ObjectKindEnum.FunctionClass).Concat(Objects(ObjectKindEnum.VariableClass)).ToList().ForEach(id => ddExtractor.AddMemorySectionExtractor(id, null));
        // A variable nested under a typedef at any depth is registered as a generated symbol;
        // every other variable is registered as a generated variable.
        foreach (uint variable in Objects(ObjectKindEnum.Variable))
        {
            if (IsSymbol(new DSCDDObject(variable)))
            {
                ddExtractor.AddGeneratedSymbolExtractor(variable);
            }
            else
            {
                ddExtractor.AddGeneratedVariableExtractor(variable);
            }
        }
        // For each exclusive area and inter-runnable variable of each component instance, the
        // protection mechanism is found by name, and an extractor is added only when one was
        // found, with the entity rebuilt from the reference path.
        foreach (ISwComponentInstance instance in rteWrapper.SwComponentInstance)
        {
            foreach (IExclusiveAreaImplementation ea in instance.ExclusiveAreaImplementation)
            {
                uint protection = ProtectionMechanism(ea.ExclusiveAreaRef);
                if (protection != DdCDDConstants._NOT_A_DDHANDLE)
                {
                    ddExtractor.AddExclusiveAreaImplementationExtractor(protection, new RteExclusiveArea { SystemDeskEntity = Entity(ea.ExclusiveAreaRef) });
                }
            }
            foreach (IRteInterrunableVariable irv in instance.RteInterrunableVariable)
            {
                uint protection = ProtectionMechanism(irv.InterRunnableVariableRef);
                if (protection != DdCDDConstants._NOT_A_DDHANDLE)
                {
                    ddExtractor.AddIrvAccessExtractor(protection, new RteIrvPort { SystemDeskEntity = Entity(irv.InterRunnableVariableRef) });
                }
            }
        }

        // Extract gets the wrapper, the three module configurations (os or schM may be null) and
        // an empty list of target base types.
        ddExtractor.Extract(rteWrapper, rte, os, schM, new List<RteBaseType>());

        // After extraction, output lists the module containers, the selected implementation of
        // each BSW software component, the recorded variable descriptions and then every submitted
        // message.
        foreach (var module in ecu.Modules)
        {
            Console.WriteLine("Module " + module.Name + " (" + module.DefinitionReference + ")");
            module.Container.ForEach(c => PrintContainer(c, "  "));
        }
        foreach (var swc in ecu.GetBswSoftwareComponents<torneTec.SystemDesk.Entities.SoftwareSystems.SoftwareComponent.AtomicSoftwareComponentValue>())
        {
            PrintImplementation(ecu.GetSelectedImplementation(swc));
        }
        foreach (var description in variableDescriptionService.MappingTables)
        {
            Console.WriteLine("Variable description of " + description.Key.QualifiedName + ", root " + description.Value.RootNode.Name);
            PrintVariableDescription(description.Value);
        }
        Console.WriteLine("Messages");
        MessageBase.Submitted.ForEach(m => Console.WriteLine("  " + m));
        return 0;
    }

    private static ModuleConfiguration Module(EcuConfiguration ecu, string definition)
    {
        // Only the last segment of the definition reference is compared, so "/X/Y/Rte" matches
        // "Rte"; the first matching module wins, or null if none matches.
        return ecu.Modules.FirstOrDefault(m => m.DefinitionReference.Split('/').Last() == definition);
    }

    private static List<uint> Objects(ObjectKindEnum kind)
    {
        ushort err = 0;
        // The pattern ".*" accepts every name, so the result holds the IDs of all children of the
        // given kind that the root query returns.
        return new DSCDDObject(DdCDD.RootHandle).GetChildrenByRegExp(".*", kind, ref err);
    }

    /// <summary>A generated symbol is a variable inside a typedef (a structure's component or its root).</summary>
    private static bool IsSymbol(DSCDDObject ddObject)
    {
        // Recurses up the parent chain: true at the first Typedef ancestor, false once an object
        // has no parent; for example, a component of a structure under a typedef is a symbol.
        return ddObject.Parent != null && (ddObject.Parent.ObjectKind == ObjectKindEnum.Typedef || IsSymbol(ddObject.Parent));
    }

    /// <summary>The DD protection mechanism named like the last segment of the protected entity's path.</summary>
    private static uint ProtectionMechanism(string path)
    {
        // Only the last path segment is used, so "/Pkg/Swc/EA1" looks for a mechanism named "EA1";
        // with no match FirstOrDefault gives the uint default 0.
        return Objects(ObjectKindEnum.ProtectionMechanism).FirstOrDefault(id => new DSCDDObject(id).Name == path.Split('/').Last());
    }

    /// <summary>The model entity of a qualified path.</summary>
    private static INamedEntity Entity(string path)
    {
        NamedEntityValue entity = null;
        // Leading and trailing slashes are trimmed, and then each segment becomes an entity owned
        // by the one before it; "/A/B/C" yields C owned by B, which is owned by A, and C is
        // returned.
        foreach (string name in path.Trim('/').Split('/'))
        {
            entity = new NamedEntityValue { Name = name, Owner = entity };
        }
        return entity;
    }

    private static void PrintContainer(EcuConfigurationContainer container, string indent)
    {
        // The container line shows the last segment of its definition; parameters print as "=
        // value" and references as "-> path", and sub-containers recurse with two more spaces of
        // indent.
        Console.WriteLine(indent + container.Name + " [" + container.DefinitionReference.Split('/').Last() + "]");
        container.ParameterValues.ForEach(p => Console.WriteLine(indent + "  " + p.DefinitionReference.Split('/').Last() + " = " + p.Value));
        container.ReferenceValues.ForEach(r => Console.WriteLine(indent + "  " + r.DefinitionReference.Split('/').Last() + " -> " + r.ValueReference.Path));
        container.SubContainers.ForEach(c => PrintContainer(c, indent + "  "));
    }

    private static void PrintImplementation(ImplementationEntityValue implementation)
    {
        Console.WriteLine("Implementation " + implementation.QualifiedName);
        // A missing IDE project configuration, or a missing tool on a file URI, prints as empty
        // text instead of failing.
        Console.WriteLine("  IDE working directory: " + implementation.IdeProjectConfigData?.WorkingDirectory);
        foreach (var descriptor in implementation.CodeDescriptors)
        {
            Console.WriteLine("  Code descriptor " + descriptor.Name + " (" + descriptor.CodeType + ")");
            descriptor.CodeFileURIs.ForEach(u => Console.WriteLine("    " + u.URIdentifier + " (tool " + u.Tool?.Name + ")"));
        }
        foreach (var section in implementation.ResourceConsumption.MemorySections)
        {
            Console.WriteLine("  Memory section " + section.Name + ": " + section.SectionType + ", section " + section.SectionName
                + ", alignment " + section.Alignment + ", " + section.Description + ", SwAddrMethods " + section.SwAddrMethods.Count);
        }
    }

    private static void PrintVariableDescription(VariableDescription description)
    {
        foreach (var typedef in description.Typedefs)
        {
            Console.WriteLine("  Typedef " + typedef.Name + ": " + typedef.BaseType + ", " + typedef.AddressMode);
        }
        foreach (var scaling in description.Scalings)
        {
            Console.WriteLine("  Scaling " + scaling.Name + ": LSB " + scaling.LSB + ", offset " + scaling.Offset + ", unit " + scaling.Unit + ", format " + scaling.Format);
        }
        foreach (var variable in description.Variables)
        {
            // The XPath "//" searches the whole document that TypeInformation belongs to for
            // Typedef elements carrying a Mark attribute; marked is null only when TypeInformation
            // is null, and then no marks are printed.
            XmlNodeList marked = variable.TypeInformation?.SelectNodes("//Typedef[@Mark]");
            Console.WriteLine("  " + variable.Kind + " " + variable.Name + ": type " + variable.Typedef.Name + ", scaling " + variable.Scaling?.Name
                + ", limits [" + variable.LimitInfo.Min + ", " + variable.LimitInfo.Max + "] weak [" + variable.LimitInfo.MinWeak + ", " + variable.LimitInfo.MaxWeak
                + "], " + variable.ByteOrder + (marked == null ? string.Empty : ", marks " + string.Join(", ", marked.Cast<XmlElement>().Select(e => e.GetAttribute("SymbolName")))));
        }
        PrintGroup(description.RootNode, "  ");
    }

    private static void PrintGroup(BlockGroup group, string indent)
    {
        Console.WriteLine(indent + "Group " + group.Name + " (" + group.Type + ")");
        foreach (IVDVariableReference reference in group.Variables)
        {
            Console.WriteLine(indent + "  -> " + reference.Variable.Name + " (" + reference.Classification + ")");
        }
        foreach (BlockGroup subGroup in group.SubGroups)
        {
            // Each nesting level adds two spaces of indent, so the depth of a group in the tree
            // shows in the output.
            PrintGroup(subGroup, indent + "  ");
        }
    }
}
