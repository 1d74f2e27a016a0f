// Stand-in for the host program's ECU-configuration wrappers (RteGenerationController.ExportedTypes,
// CmnEcuConfigBaseServices, EcuConfigurationServices.WrapperEntityImportExport): typed wrapper objects for the Os
// and Rte module configurations, WrapperGenerator that makes one for a known module definition, and EntityImport /
// EntityExport that copy a module configuration into a wrapper and back. A wrapper property maps to the
// parameter, reference or sub-container whose definition ends in the property's name. A wrapper remembers the
// container it was imported from and the values that were imported or set: export writes back only those, and keeps
// what the wrapper doesn't model.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using torneTec.CmnEcuConfigBaseServices;
using torneTec.CmnEcuConfigBaseServices.Messages;
using torneTec.SystemDesk.Components.RteGenerationController.ExportedTypes;
using torneTec.SystemDesk.Entities.EcuConfigurations;
using torneTec.SystemDesk.Entities.EcuConfigurations.Core;
using torneTec.SystemDesk.Entities.EntityFoundation.Core;
using torneTec.SystemDesk.Entities.EntityFoundation.RawEntities;
using torneTec.SystemDesk.Entities.EntityFoundation.TypedElements;
using torneTec.SystemDesk.Libraries.EcuConfigurationServices.WrapperEntityImportExport.Wrappers;

namespace torneTec.CmnEcuConfigBaseServices
{
    /// <summary>A wrapper container: its ToString() is its reference path.</summary>
    public abstract class ContainerBase
    {
        internal ContainerBase parent;

        /// <summary>The container it was imported from; null for a new one.</summary>
        internal EcuConfigurationContainer source;

        /// <summary>The values that were imported or set, by property name.</summary>
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public string Name { get; internal set; }

        public string Description { get => Get<string>(); set => Set(value); }

        public string GetName()
        {
            return Name;
        }

        public override string ToString()
        {
            return (parent == null ? string.Empty : parent.ToString()) + "/" + Name;
        }

        /// <summary>The sub-containers, each with the name of the property that holds it; a single one only when it
        /// was imported or holds a value.</summary>
        internal IEnumerable<KeyValuePair<string, ContainerBase>> SubContainers()
        {
            foreach (var property in GetType().GetProperties().Where(p => p.GetSetMethod() == null))
            {
                object value = property.GetValue(this);
                IEnumerable items = value is ContainerBase single ? (single.Used ? new[] { value } : null) : value as IContainerCollection;
                foreach (ContainerBase item in items ?? new object[0])
                {
                    yield return new KeyValuePair<string, ContainerBase>(property.Name, item);
                }
            }
        }

        private bool Used => source != null || values.Count > 0 || SubContainers().Any();

        protected T Get<T>([CallerMemberName] string name = null)
        {
            object value;
            return values.TryGetValue(name, out value) ? (T)value : default(T);
        }

        protected void Set(object value, [CallerMemberName] string name = null)
        {
            values[name] = value;
        }
    }

    /// <summary>A module wrapper.</summary>
    public abstract class Module : ContainerBase, IModule
    {
        public QualifiedName ImplementationRef { get; set; }

        public object GetReferenceTarget(string path)
        {
            return Find(this, path);
        }

        private static ContainerBase Find(ContainerBase container, string path)
        {
            return container.ToString() == path
                ? container
                : container.SubContainers().Select(s => Find(s.Value, path)).FirstOrDefault(c => c != null);
        }
    }

    internal interface IContainerCollection : IEnumerable
    {
        object AddNew(string name);
    }

    /// <summary>The sub-containers of one definition.</summary>
    public class ContainerCollection<T> : List<T>, IContainerCollection where T : class
    {
        private readonly ContainerBase owner;
        private readonly Func<ContainerBase> create;

        public ContainerCollection(ContainerBase owner, Func<ContainerBase> create)
        {
            this.owner = owner;
            this.create = create;
        }

        public T GetContainerByName(string name)
        {
            return this.FirstOrDefault(c => (c as ContainerBase).Name == name);
        }

        public T AddNew(string name)
        {
            var container = create();
            container.Name = name;
            container.parent = owner;
            Add(container as T);
            return container as T;
        }

        object IContainerCollection.AddNew(string name)
        {
            return AddNew(name);
        }
    }
}

namespace torneTec.SystemDesk.Components.RteGenerationController.ExportedTypes
{
    public enum EnumOsCounterType { Hardware, Software }

    public enum EnumOsResourceProperty { STANDARD, LINKED, INTERNAL, SPINLOCK }

    public enum EnumOsAlarmAction { OsAlarmActivateTask, OsAlarmCallback, OsAlarmSetEvent }

    public enum EnumIrvImplMechanism { None, Pcp, CompilerUninterruptibleMemoryAccess, Custom }

    public enum EnumRteOsInterruptBlockingMethod { None, UninterruptibleMemoryAccesses, AllIntsSuspension, OsIntLock, OsIntLow, DirectAPIModifications }

    public enum EnumExclusiveAreaImplMechanism { GlobalInterruptLock, OsBlocking, OsResource }

    public interface IContainer
    {
        string Description { get; set; }

        string GetName();
    }

    public interface IModule : IContainer
    {
        object GetReferenceTarget(string path);
    }

    public interface IOs : IModule
    {
        ContainerCollection<IOsEvent> OsEvent { get; }

        ContainerCollection<IOsCounter> OsCounter { get; }

        ContainerCollection<IOsResource> OsResource { get; }

        ContainerCollection<IOsAlarm> OsAlarm { get; }

        ContainerCollection<IOsTask> OsTask { get; }
    }

    public interface IOsEvent : IContainer { }

    public interface IOsTask : IContainer
    {
        IList<string> OsTaskEventRef { get; }

        IList<string> OsTaskResourceRef { get; }
    }

    public interface IOsCounter : IContainer
    {
        uint OsCounterMaxAllowedValue { get; set; }

        uint OsCounterMinCycle { get; set; }

        uint OsCounterTicksPerBase { get; set; }

        EnumOsCounterType OsCounterType { get; set; }
    }

    public interface IOsResource : IContainer
    {
        EnumOsResourceProperty OsResourceProperty { get; set; }

        string OsResourceLinkedResourceRef { get; set; }
    }

    public interface IOsAlarm : IContainer
    {
        string OsAlarmCounterRef { get; set; }

        ContainerCollection<IOsAlarmAutostart> OsAlarmAutostart { get; }

        IOsAlarmAction OsAlarmAction { get; }
    }

    public interface IOsAlarmAutostart : IContainer
    {
        long OsAlarmAlarmTime { get; set; }

        long OsAlarmCycleTime { get; set; }
    }

    public interface IOsAlarmAction : IContainer
    {
        EnumOsAlarmAction ChoiceOsAlarmAction { get; set; }

        ContainerCollection<IOsAlarmActivateTask> OsAlarmActivateTask { get; }

        ContainerCollection<IOsAlarmCallback> OsAlarmCallback { get; }

        ContainerCollection<IOsAlarmSetEvent> OsAlarmSetEvent { get; }
    }

    public interface IOsAlarmActivateTask : IContainer
    {
        string OsAlarmActivateTaskRef { get; set; }
    }

    public interface IOsAlarmCallback : IContainer
    {
        string OsAlarmCallbackName { get; set; }
    }

    public interface IOsAlarmSetEvent : IContainer
    {
        string OsAlarmSetEventTaskRef { get; set; }

        string OsAlarmSetEventRef { get; set; }
    }

    public interface IRte : IModule
    {
        ContainerCollection<ISwComponentInstance> SwComponentInstance { get; }

        IRteOsInteraction RteOsInteraction { get; }
    }

    public interface IRteOsInteraction : IContainer
    {
        string RteOsCounterRef { get; set; }

        double RteOsCounterSecondsPerTicks { get; set; }
    }

    public interface ISwComponentInstance : IContainer
    {
        ContainerCollection<IExclusiveAreaImplementation> ExclusiveAreaImplementation { get; }

        ContainerCollection<IRteInterrunableVariable> RteInterrunableVariable { get; }
    }

    public interface IExclusiveAreaImplementation : IContainer
    {
        string ExclusiveAreaRef { get; set; }

        string RteExclusiveAreaOsResourceRef { get; set; }
    }

    public interface IRteInterrunableVariable : IContainer
    {
        string InterRunnableVariableRef { get; set; }

        EnumIrvImplMechanism IrvImplMechanism { get; set; }

        EnumRteOsInterruptBlockingMethod RteOsInterruptBlockingMethod { get; set; }

        string RteIrvOsResourceRef { get; set; }
    }
}

namespace torneTec.SystemDesk.Libraries.EcuConfigurationServices.WrapperEntityImportExport.Wrappers
{
    public class Os : Module, IOs
    {
        public Os()
        {
            OsEvent = new ContainerCollection<IOsEvent>(this, () => new OsEvent());
            OsCounter = new ContainerCollection<IOsCounter>(this, () => new OsCounter());
            OsResource = new ContainerCollection<IOsResource>(this, () => new OsResource());
            OsAlarm = new ContainerCollection<IOsAlarm>(this, () => new OsAlarm());
            OsTask = new ContainerCollection<IOsTask>(this, () => new OsTask());
            OsAppMode = new ContainerCollection<OsAppMode>(this, () => new OsAppMode());
        }

        public ContainerCollection<IOsEvent> OsEvent { get; }

        public ContainerCollection<IOsCounter> OsCounter { get; }

        public ContainerCollection<IOsResource> OsResource { get; }

        public ContainerCollection<IOsAlarm> OsAlarm { get; }

        public ContainerCollection<IOsTask> OsTask { get; }

        public ContainerCollection<OsAppMode> OsAppMode { get; }
    }

    public class OsAppMode : ContainerBase { }

    public class OsEvent : ContainerBase, IOsEvent { }

    public class OsTask : ContainerBase, IOsTask
    {
        public IList<string> OsTaskEventRef { get; } = new List<string>();

        public IList<string> OsTaskResourceRef { get; } = new List<string>();
    }

    public class OsCounter : ContainerBase, IOsCounter
    {
        public uint OsCounterMaxAllowedValue { get => Get<uint>(); set => Set(value); }

        public uint OsCounterMinCycle { get => Get<uint>(); set => Set(value); }

        public uint OsCounterTicksPerBase { get => Get<uint>(); set => Set(value); }

        public EnumOsCounterType OsCounterType { get => Get<EnumOsCounterType>(); set => Set(value); }

        public double OsSecondsPerTick { get => Get<double>(); set => Set(value); }
    }

    public class OsResource : ContainerBase, IOsResource
    {
        public EnumOsResourceProperty OsResourceProperty { get => Get<EnumOsResourceProperty>(); set => Set(value); }

        public string OsResourceLinkedResourceRef { get => Get<string>(); set => Set(value); }
    }

    public class OsAlarm : ContainerBase, IOsAlarm
    {
        public OsAlarm()
        {
            OsAlarmAutostart = new ContainerCollection<IOsAlarmAutostart>(this, () => new OsAlarmAutostart());
            OsAlarmAction = new OsAlarmAction { Name = "OsAlarmAction", parent = this };
        }

        public string OsAlarmCounterRef { get => Get<string>(); set => Set(value); }

        public ContainerCollection<IOsAlarmAutostart> OsAlarmAutostart { get; }

        public IOsAlarmAction OsAlarmAction { get; }
    }

    public class OsAlarmAutostart : ContainerBase, IOsAlarmAutostart
    {
        public long OsAlarmAlarmTime { get => Get<long>(); set => Set(value); }

        public long OsAlarmCycleTime { get => Get<long>(); set => Set(value); }

        public IList<string> OsAlarmAppModeRef { get; } = new List<string>();
    }

    public class OsAlarmAction : ContainerBase, IOsAlarmAction
    {
        public OsAlarmAction()
        {
            OsAlarmActivateTask = new ContainerCollection<IOsAlarmActivateTask>(this, () => new OsAlarmActivateTask());
            OsAlarmCallback = new ContainerCollection<IOsAlarmCallback>(this, () => new OsAlarmCallback());
            OsAlarmSetEvent = new ContainerCollection<IOsAlarmSetEvent>(this, () => new OsAlarmSetEvent());
        }

        public EnumOsAlarmAction ChoiceOsAlarmAction { get => Get<EnumOsAlarmAction>(); set => Set(value); }

        public ContainerCollection<IOsAlarmActivateTask> OsAlarmActivateTask { get; }

        public ContainerCollection<IOsAlarmCallback> OsAlarmCallback { get; }

        public ContainerCollection<IOsAlarmSetEvent> OsAlarmSetEvent { get; }
    }

    public class OsAlarmActivateTask : ContainerBase, IOsAlarmActivateTask
    {
        public string OsAlarmActivateTaskRef { get => Get<string>(); set => Set(value); }
    }

    public class OsAlarmCallback : ContainerBase, IOsAlarmCallback
    {
        public string OsAlarmCallbackName { get => Get<string>(); set => Set(value); }
    }

    public class OsAlarmSetEvent : ContainerBase, IOsAlarmSetEvent
    {
        public string OsAlarmSetEventTaskRef { get => Get<string>(); set => Set(value); }

        public string OsAlarmSetEventRef { get => Get<string>(); set => Set(value); }
    }

    public class Rte : Module, IRte
    {
        public Rte()
        {
            SwComponentInstance = new ContainerCollection<ISwComponentInstance>(this, () => new SwComponentInstance());
            RteOsInteraction = new RteOsInteraction { Name = "RteOsInteraction", parent = this };
        }

        public ContainerCollection<ISwComponentInstance> SwComponentInstance { get; }

        public IRteOsInteraction RteOsInteraction { get; }
    }

    public class RteOsInteraction : ContainerBase, IRteOsInteraction
    {
        public string RteOsCounterRef { get => Get<string>(); set => Set(value); }

        public double RteOsCounterSecondsPerTicks { get => Get<double>(); set => Set(value); }
    }

    public class SwComponentInstance : ContainerBase, ISwComponentInstance
    {
        public SwComponentInstance()
        {
            ExclusiveAreaImplementation = new ContainerCollection<IExclusiveAreaImplementation>(this, () => new ExclusiveAreaImplementation());
            RteInterrunableVariable = new ContainerCollection<IRteInterrunableVariable>(this, () => new RteInterrunableVariable());
        }

        public ContainerCollection<IExclusiveAreaImplementation> ExclusiveAreaImplementation { get; }

        public ContainerCollection<IRteInterrunableVariable> RteInterrunableVariable { get; }
    }

    public class ExclusiveAreaImplementation : ContainerBase, IExclusiveAreaImplementation
    {
        public string ExclusiveAreaRef { get => Get<string>(); set => Set(value); }

        public string RteExclusiveAreaOsResourceRef { get => Get<string>(); set => Set(value); }
    }

    public class RteInterrunableVariable : ContainerBase, IRteInterrunableVariable
    {
        public string InterRunnableVariableRef { get => Get<string>(); set => Set(value); }

        public EnumIrvImplMechanism IrvImplMechanism { get => Get<EnumIrvImplMechanism>(); set => Set(value); }

        public EnumRteOsInterruptBlockingMethod RteOsInterruptBlockingMethod { get => Get<EnumRteOsInterruptBlockingMethod>(); set => Set(value); }

        public string RteIrvOsResourceRef { get => Get<string>(); set => Set(value); }
    }
}

namespace torneTec.SystemDesk.Libraries.EcuConfigurationServices.WrapperEntityImportExport
{
    public static class WrapperGenerator
    {
        private static readonly Dictionary<string, Type> wrapperTypes = new Dictionary<string, Type>
        {
            { "Os", typeof(Os) },
            { "Rte", typeof(Rte) },
        };

        /// <summary>Makes a wrapper of the requested interface for a module definition it knows (by its last
        /// segment); null and a message otherwise.</summary>
        public static object CreateNewModuleClass(string definitionFilename, string definitionReference, Type wrapperInterface, object options, out List<IMessage> messages)
        {
            messages = new List<IMessage>();
            Type type;
            if (wrapperTypes.TryGetValue(definitionReference.Split('/').Last(), out type) && wrapperInterface.IsAssignableFrom(type))
            {
                return Activator.CreateInstance(type);
            }
            messages.Add(new Message("No wrapper class of type " + wrapperInterface.Name + " for the module definition " + definitionReference + "."));
            return null;
        }
    }

    public static class EntityImport
    {
        /// <summary>Fills the wrapper from the module configuration.</summary>
        public static void Import(ModuleConfiguration moduleConfiguration, object wrapper, bool recursive)
        {
            var module = (Module)wrapper;
            module.Name = moduleConfiguration.Name;
            foreach (var container in moduleConfiguration.Container)
            {
                ImportContainer(module, container);
            }
        }

        private static void ImportContainer(ContainerBase owner, EcuConfigurationContainer container)
        {
            object value = Property(owner, container.DefinitionReference)?.GetValue(owner);
            var collection = value as IContainerCollection;
            var wrapper = (collection != null ? collection.AddNew(container.Name) : value) as ContainerBase;
            if (wrapper == null)
            {
                return;
            }
            wrapper.Name = container.Name;
            wrapper.source = container;
            foreach (var parameter in container.ParameterValues)
            {
                SetValue(wrapper, parameter.DefinitionReference, parameter.Value);
            }
            foreach (var reference in container.ReferenceValues)
            {
                SetValue(wrapper, reference.DefinitionReference, reference.ValueReference.Path);
            }
            foreach (var subContainer in container.SubContainers)
            {
                ImportContainer(wrapper, subContainer);
            }
        }

        internal static System.Reflection.PropertyInfo Property(ContainerBase wrapper, string definitionReference)
        {
            return wrapper.GetType().GetProperty(definitionReference.Split('/').Last());
        }

        private static void SetValue(ContainerBase wrapper, string definitionReference, string value)
        {
            var property = Property(wrapper, definitionReference);
            var list = property?.GetValue(wrapper) as IList<string>;
            if (list != null)
            {
                list.Add(value);
            }
            else if (property?.GetSetMethod() != null && property.PropertyType.IsEnum)
            {
                property.SetValue(wrapper, Enum.Parse(property.PropertyType, value));
            }
            else if (property?.GetSetMethod() != null && typeof(IConvertible).IsAssignableFrom(property.PropertyType))
            {
                property.SetValue(wrapper, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
            }
        }
    }

    public static class EntityExport
    {
        /// <summary>Writes the wrapper back into the module configuration: the containers of the definitions that the
        /// wrapper models become the wrapper's, each keeping what the wrapper doesn't model; the others stay.</summary>
        public static void Export(ModuleConfiguration moduleConfiguration, IModule wrapper)
        {
            ExportSubContainers(moduleConfiguration.Owner as EcuConfiguration, moduleConfiguration.Container, (ContainerBase)wrapper, moduleConfiguration.DefinitionReference);
        }

        private static void ExportSubContainers(EcuConfiguration ecu, List<EcuConfigurationContainer> containers, ContainerBase wrapper, string definition)
        {
            containers.RemoveAll(c => EntityImport.Property(wrapper, c.DefinitionReference)?.GetValue(wrapper) is ContainerBase or IContainerCollection);
            containers.AddRange(wrapper.SubContainers().Select(s => ExportContainer(ecu, s.Value, definition + "/" + s.Key)));
        }

        /// <summary>The container it was imported from, or a new one, with the values that were imported or set.</summary>
        private static EcuConfigurationContainer ExportContainer(EcuConfiguration ecu, ContainerBase wrapper, string definition)
        {
            var container = wrapper.source ?? new EcuConfigurationContainer { Name = wrapper.Name, DefinitionReference = definition };
            var references = wrapper.GetType().GetProperties().Where(p => p.GetValue(wrapper) is IList<string>)
                .ToDictionary(p => p.Name, p => (IEnumerable<string>)p.GetValue(wrapper));
            foreach (var value in wrapper.values.Where(v => v.Value != null && v.Key.EndsWith("Ref")))
            {
                references.Add(value.Key, new[] { value.Value.ToString() });
            }
            foreach (string name in wrapper.values.Keys.Concat(references.Keys))
            {
                container.ParameterValues.RemoveAll(p => p.DefinitionReference.EndsWith("/" + name));
                container.ReferenceValues.RemoveAll(r => r.DefinitionReference.EndsWith("/" + name));
            }
            container.ParameterValues.AddRange(wrapper.values.Where(v => v.Value != null && !references.ContainsKey(v.Key))
                .Select(v => new ParameterValue(container.DefinitionReference + "/" + v.Key, Convert.ToString(v.Value, CultureInfo.InvariantCulture))));
            container.ReferenceValues.AddRange(references.SelectMany(r => r.Value
                .Select(v => new ReferenceValue(container.DefinitionReference + "/" + r.Key, new ValueReference(ecu, v)))));
            ExportSubContainers(ecu, container.SubContainers, wrapper, container.DefinitionReference);
            return container;
        }
    }
}
