// Stand-in for the host program's software-component model (torneTec.SystemDesk.Entities.*): named entities,
// ECU composition, atomic components, internal behaviours, implementations with code descriptors, resource
// consumption and memory sections, SwAddrMethods. Plain objects that keep what the component writes into them.
using System;
using System.Collections.Generic;
using torneTec.SystemDesk.Entities.EntityFoundation.Collections;
using torneTec.SystemDesk.Entities.EntityFoundation.Core;
using torneTec.SystemDesk.Entities.SoftwareSystems.CalMeas;
using torneTec.SystemDesk.Entities.SoftwareSystems.Implementation;
using torneTec.SystemDesk.Entities.SoftwareSystems.InternalBehaviour;
using torneTec.SystemDesk.Entities.SoftwareSystems.SoftwareComponent;
using torneTec.SystemDesk.Entities.Systems.ConnectionAnalysis;

namespace torneTec.SystemDesk.Entities.EntityFoundation
{
    public interface INamedEntity
    {
        string Name { get; set; }

        QualifiedName QualifiedName { get; }
    }

    /// <summary>An entity with a name and an owner; its qualified name is the path of the named owners.</summary>
    public class NamedEntityValue : INamedEntity
    {
        public string Name { get; set; }

        public object Owner { get; set; }

        public QualifiedName QualifiedName
        {
            get
            {
                var owner = Owner as INamedEntity;
                return new QualifiedName((owner == null ? string.Empty : owner.QualifiedName.FullPath) + "/" + Name);
            }
        }
    }
}

namespace torneTec.SystemDesk.Entities.EntityFoundation.Core
{
    public class QualifiedName
    {
        public QualifiedName(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }

        public override string ToString()
        {
            return FullPath;
        }
    }
}

namespace torneTec.SystemDesk.Entities.EntityFoundation.Collections
{
    public class EntityCollection<T> : List<T>
    {
        public void ClearList()
        {
            Clear();
        }
    }
}

namespace torneTec.SystemDesk.Entities.Systems
{
    public class SystemValue
    {
        public DateTime LastConnectionAnalysis { get; private set; }

        public void UpdateLastConnectionAnalysisTimestamp(ConnectionAnalyzer.AnalysisType analysisType)
        {
            LastConnectionAnalysis = DateTime.Now;
        }
    }
}

namespace torneTec.SystemDesk.Entities.Systems.ConnectionAnalysis
{
    public static class ConnectionAnalyzer
    {
        public enum AnalysisType
        {
            SyntacAnalysisType,
        }
    }
}

namespace torneTec.SystemDesk.Entities.SoftwareSystems
{
    public enum BasicSoftwareComponentKind
    {
        APPLICATIONSOFTWARECOMPONENT,
    }

    public class EcuSoftwareCompositionValue
    {
        public EcuSoftwareCompositionValue(object owner)
        {
        }

        public List<AtomicSoftwareComponentValue> Components { get; } = new List<AtomicSoftwareComponentValue>();

        public AtomicSoftwareComponentValue AddNewAtomicSoftwareComponentValue()
        {
            var component = new AtomicSoftwareComponentValue { Owner = this };
            Components.Add(component);
            return component;
        }
    }
}

namespace torneTec.SystemDesk.Entities.SoftwareSystems.SoftwareComponent
{
    using torneTec.SystemDesk.Entities.EntityFoundation;

    public class AtomicSoftwareComponentValue : NamedEntityValue
    {
        public BasicSoftwareComponentKind BasicSoftwareComponentKind { get; set; }

        /// <summary>True while the component is linked to a library element.</summary>
        public bool HasLibraryLink { get; set; }

        public List<InternalBehaviourEntityValue> InternalBehaviours { get; } = new List<InternalBehaviourEntityValue>();

        public InternalBehaviourEntityValue AddNewInternalBehaviour()
        {
            var internalBehaviour = new InternalBehaviourEntityValue { Name = "InternalBehaviour", Owner = this };
            InternalBehaviours.Add(internalBehaviour);
            return internalBehaviour;
        }

        public void DisableLibraryLink()
        {
            HasLibraryLink = false;
        }
    }
}

namespace torneTec.SystemDesk.Entities.SoftwareSystems.InternalBehaviour
{
    using torneTec.SystemDesk.Entities.EntityFoundation;

    public class InternalBehaviourEntityValue : NamedEntityValue
    {
        public List<ImplementationEntityValue> Implementations { get; } = new List<ImplementationEntityValue>();

        public ImplementationEntityValue AddNewImplementation()
        {
            var implementation = new ImplementationEntityValue { Name = "Implementation", Owner = this };
            Implementations.Add(implementation);
            return implementation;
        }
    }
}

namespace torneTec.SystemDesk.Entities.SoftwareSystems.IdeConfiguration
{
    using torneTec.SystemDesk.Entities.SoftwareSystems.Implementation;

    public class IdeProjectConfig
    {
        public IdeProjectConfig(ImplementationEntityValue owner)
        {
        }

        public string WorkingDirectory { get; set; }
    }
}

namespace torneTec.SystemDesk.Entities.SoftwareSystems.CalMeas
{
    /// <summary>A SwAddrMethod of the library.</summary>
    public class SwAddrMethod
    {
    }

    /// <summary>A use of a SwAddrMethod: links the library element.</summary>
    public class SwAddrMethodValue
    {
        public object LibraryElementLink { get; set; }

        public string Description { get; set; }
    }
}

namespace torneTec.SystemDesk.Entities.SoftwareSystems.Implementation
{
    using torneTec.SystemDesk.Entities.EntityFoundation;
    using torneTec.SystemDesk.Entities.SoftwareSystems.IdeConfiguration;

    public enum CodeTypeEnum
    {
        GeneratedCode,
    }

    public enum MemorySectionType
    {
        Code,
        Const,
        Values,
        ValuesUninit,
    }

    public class ImplementationEntityValue : NamedEntityValue
    {
        public bool HasLibraryLink
        {
            get { return ((Owner as InternalBehaviourEntityValue)?.Owner as AtomicSoftwareComponentValue)?.HasLibraryLink == true; }
        }

        public List<CodeDescriptorValue> CodeDescriptors { get; } = new List<CodeDescriptorValue>();

        public ResourceConsumptionValue ResourceConsumption { get; internal set; }

        public IdeProjectConfig IdeProjectConfigData { get; set; }

        public void ClearCodeDescriptors()
        {
            CodeDescriptors.Clear();
        }

        public CodeDescriptorValue AddNewCodeDescriptor()
        {
            var codeDescriptor = new CodeDescriptorValue();
            CodeDescriptors.Add(codeDescriptor);
            return codeDescriptor;
        }

        public void SetNewResourceConsumption()
        {
            ResourceConsumption = new ResourceConsumptionValue(this);
        }
    }

    public class CodeDescriptorValue
    {
        public string Name { get; set; }

        public CodeTypeEnum CodeType { get; set; }

        public List<CodeFileUriValue> CodeFileURIs { get; } = new List<CodeFileUriValue>();

        public CodeFileUriValue AddNewCodeFileURI()
        {
            var uri = new CodeFileUriValue();
            CodeFileURIs.Add(uri);
            return uri;
        }
    }

    public class CodeFileUriValue
    {
        public Uri URIdentifier { get; set; }

        public ToolValue Tool { get; private set; }

        /// <summary>A new tool can be set while the URI has none.</summary>
        public bool CheckSetNewTool()
        {
            return Tool == null;
        }

        public ToolValue SetNewTool()
        {
            Tool = new ToolValue();
            return Tool;
        }
    }

    public class ToolValue
    {
        public string Name { get; set; }
    }

    public class ResourceConsumptionValue
    {
        private readonly ImplementationEntityValue owner;

        public ResourceConsumptionValue(ImplementationEntityValue owner)
        {
            this.owner = owner;
        }

        public EntityCollection<MemorySectionValue> MemorySections { get; } = new EntityCollection<MemorySectionValue>();

        public MemorySectionValue AddNewMemorySection()
        {
            var memorySection = new MemorySectionValue();
            MemorySections.Add(memorySection);
            return memorySection;
        }

        public void Delete()
        {
            if (owner.ResourceConsumption == this)
            {
                owner.ResourceConsumption = null;
            }
        }
    }

    public class MemorySectionValue
    {
        public string Name { get; set; }

        public MemorySectionType SectionType { get; set; }

        public string SectionName { get; set; }

        public int Alignment { get; set; }

        public string Description { get; set; }

        public EntityCollection<SwAddrMethodValue> SwAddrMethods { get; } = new EntityCollection<SwAddrMethodValue>();

        public void AddNewSwAddrMethod(SwAddrMethod swAddrMethod)
        {
            SwAddrMethods.Add(new SwAddrMethodValue { LibraryElementLink = swAddrMethod });
        }
    }
}
