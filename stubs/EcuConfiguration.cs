// Stand-in for the host program's ECU configuration model (torneTec.SystemDesk.Entities.EcuConfigurations):
// EcuConfiguration -> ModuleConfiguration -> EcuConfigurationContainer trees with parameter and reference values,
// loaded from a plain XML file; references are resolved by their path (/Module/Container/...).
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using torneTec.SystemDesk.Entities.EcuConfigurations.Core;
using torneTec.SystemDesk.Entities.EntityFoundation.RawEntities;
using torneTec.SystemDesk.Entities.EntityFoundation.TypedElements;
using torneTec.SystemDesk.Entities.SoftwareSystems;
using torneTec.SystemDesk.Entities.SoftwareSystems.Implementation;
using torneTec.SystemDesk.Entities.SoftwareSystems.InternalBehaviour;
using torneTec.SystemDesk.Entities.SoftwareSystems.SoftwareComponent;
using torneTec.SystemDesk.Entities.Systems;
using torneTec.SystemDesk.Libraries.EcuConfigurationServices.WrapperEntityImportExport.ImportExport;

namespace torneTec.SystemDesk.Entities.EcuConfigurations
{
    public class EcuConfiguration
    {
        public List<ModuleConfiguration> Modules { get; } = new List<ModuleConfiguration>();

        public EcuSoftwareCompositionValue EcuSWComposition { get; set; }

        public SystemValue OwnerSystemValue { get; } = new SystemValue();

        public IEnumerable<T> GetBswSoftwareComponents<T>()
        {
            return EcuSWComposition == null ? Enumerable.Empty<T>() : EcuSWComposition.Components.OfType<T>();
        }

        public InternalBehaviourEntityValue GetSelectedInternalBehavior(AtomicSoftwareComponentValue component)
        {
            return component.InternalBehaviours.FirstOrDefault();
        }

        public ImplementationEntityValue GetSelectedImplementation(AtomicSoftwareComponentValue component)
        {
            return component.InternalBehaviours.SelectMany(ib => ib.Implementations).FirstOrDefault();
        }

        /// <summary>
        /// Loads an ECU configuration: &lt;EcuConfiguration&gt; holding &lt;Module Name Definition [DefinitionFile]&gt;
        /// elements, which hold &lt;Container Name Definition&gt; elements with &lt;Parameter Definition Value&gt;,
        /// &lt;Reference Definition Value&gt; and sub-containers. A definition without a leading '/' is relative to the
        /// definition of the element around it.
        /// </summary>
        public static EcuConfiguration Load(string path)
        {
            var root = XDocument.Load(path).Root;
            var ecu = new EcuConfiguration();
            foreach (var element in root.Elements("Module"))
            {
                var module = new ModuleConfiguration
                {
                    Owner = ecu,
                    Name = (string)element.Attribute("Name"),
                    DefinitionReference = (string)element.Attribute("Definition"),
                    DefinitionFilename = (string)element.Attribute("DefinitionFile"),
                };
                module.Container.AddRange(element.Elements("Container").Select(c => LoadContainer(ecu, c, module.DefinitionReference)));
                ecu.Modules.Add(module);
            }
            return ecu;
        }

        private static EcuConfigurationContainer LoadContainer(EcuConfiguration ecu, XElement element, string parentDefinition)
        {
            string definition = Definition(element, parentDefinition);
            var container = new EcuConfigurationContainer { Name = (string)element.Attribute("Name"), DefinitionReference = definition };
            foreach (var parameter in element.Elements("Parameter"))
            {
                container.ParameterValues.Add(new ParameterValue(Definition(parameter, definition), (string)parameter.Attribute("Value")));
            }
            foreach (var reference in element.Elements("Reference"))
            {
                container.ReferenceValues.Add(new ReferenceValue(Definition(reference, definition), new ValueReference(ecu, (string)reference.Attribute("Value"))));
            }
            container.SubContainers.AddRange(element.Elements("Container").Select(c => LoadContainer(ecu, c, definition)));
            return container;
        }

        private static string Definition(XElement element, string parentDefinition)
        {
            string definition = (string)element.Attribute("Definition");
            return definition.StartsWith("/") ? definition : parentDefinition + "/" + definition;
        }
    }

    public class ModuleConfiguration
    {
        public object Owner { get; set; }

        public string Name { get; set; }

        public string DefinitionReference { get; set; }

        public string DefinitionFilename { get; set; }

        public List<EcuConfigurationContainer> Container { get; } = new List<EcuConfigurationContainer>();

        /// <summary>The implementation that describes the module.</summary>
        public ImplementationEntityValue ModuleDescription { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}

namespace torneTec.SystemDesk.Entities.EcuConfigurations.Core
{
    public class EcuConfigurationContainer
    {
        public string Name { get; set; }

        public string DefinitionReference { get; set; }

        public List<ParameterValue> ParameterValues { get; } = new List<ParameterValue>();

        public List<ReferenceValue> ReferenceValues { get; } = new List<ReferenceValue>();

        public List<EcuConfigurationContainer> SubContainers { get; } = new List<EcuConfigurationContainer>();
    }
}

namespace torneTec.SystemDesk.Entities.EntityFoundation.TypedElements
{
    using torneTec.SystemDesk.Entities.EntityFoundation.RawEntities;

    public class ParameterValue
    {
        public ParameterValue(string definitionReference, string value)
        {
            DefinitionReference = definitionReference;
            Value = value;
        }

        public string DefinitionReference { get; }

        public string Value { get; }
    }

    public class ReferenceValue
    {
        public ReferenceValue(string definitionReference, ValueReference valueReference)
        {
            DefinitionReference = definitionReference;
            ValueReference = valueReference;
        }

        public string DefinitionReference { get; }

        public ValueReference ValueReference { get; }
    }
}

namespace torneTec.SystemDesk.Entities.EntityFoundation.RawEntities
{
    using torneTec.SystemDesk.Entities.EcuConfigurations;

    /// <summary>A reference by path; its target is looked up in the ECU configuration when asked for.</summary>
    public class ValueReference
    {
        private readonly EcuConfiguration ecuConfiguration;

        public ValueReference(EcuConfiguration ecuConfiguration, string path)
        {
            this.ecuConfiguration = ecuConfiguration;
            Path = path;
        }

        public string Path { get; }

        public object TargetObject
        {
            get { return EntityImportExportBase.ResolveReference(ecuConfiguration, Path); }
        }
    }
}

namespace torneTec.SystemDesk.Libraries.EcuConfigurationServices.WrapperEntityImportExport.ImportExport
{
    using torneTec.SystemDesk.Entities.EcuConfigurations;

    public static class EntityImportExportBase
    {
        /// <summary>Resolves a path /Module/Container/... to the module configuration or container; null if none.</summary>
        public static object ResolveReference(EcuConfiguration ecuConfiguration, string path)
        {
            string[] names = (path ?? string.Empty).Trim('/').Split('/');
            var module = ecuConfiguration.Modules.FirstOrDefault(m => m.Name == names[0]);
            object target = module;
            IEnumerable<EcuConfigurationContainer> containers = module?.Container;
            foreach (string name in names.Skip(1))
            {
                var container = containers?.FirstOrDefault(c => c.Name == name);
                target = container;
                containers = container?.SubContainers;
            }
            return target;
        }
    }
}
