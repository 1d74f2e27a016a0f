// Stand-in for the dSPACE Data Dictionary .NET API (dsdddotnetapi): an in-memory DD loaded from a plain XML file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace dsdddotnetapi
{
    public static class DdCDDConstants
    {
        public const uint _NOT_A_DDHANDLE = 0;
    }

    public enum ObjectKindEnum
    {
        Unknown = 0,
        Action, Typedef, Module, FileInfo, ModuleInfo, Task, Event, Counter, Resource, Alarm, AutoStart, ApplicationMode,
        RTOS, ProtectionMechanism, FunctionClass, VariableClass, Subsystem, Variable, Components, Scaling, Unit, VariableGroup,
        OSYClass_Action = Action,
        DSO_OK_TYPEDEF_OBJECT = Typedef,
        DSO_OK_MODULE_OBJECT = Module,
        DSO_OK_FILEINFO_OBJECT = FileInfo
    }

    public enum ResourceKindEnum { OS_RESOURCE_MUTEX, OS_RESOURCE_RESOURCE, OS_RESOURCE_SPINLOCK }

    public enum ActionKindEnum { OSAK_KIND_ACTIVATE_TASK, OSAK_KIND_CALLBACK, OSAK_KIND_SET_EVENT }

    public enum ProtectionMechanismKindEnum
    {
        None, Reentrancy, OsIntLock_AR2, OsIntLow_AR2, OsResource_AR3, OsResource_AR2, PM_KIND_OS_RESOURCE,
        PM_KIND_INTERRUPTS, PM_KIND_ALL_INTS_SUSPENSION, PM_KIND_PCP, PM_KIND_COMPILER, PM_KIND_CUSTOM
    }

    public enum FileTypeEnum { DSC_FT_SOURCE, DSC_FT_HEADER, DSC_FT_OBJECT }

    public enum BaseTypeEnum
    {
        DSC_BT_UNKNOWN, DSC_BT_BOOLEAN, DSC_BT_FLOAT32, DSC_BT_FLOAT64, DSC_BT_INT8, DSC_BT_INT16, DSC_BT_INT32,
        DSC_BT_UINT8, DSC_BT_UINT16, DSC_BT_UINT32, DSC_BT_STRUCT, A_INT64, BIT, BIT_COMPLEX, IEEE_FLOAT32,
        IEEE_DOUBLE64, TwoS_Comp, IntelSINT16, IntelSINT32, S_INT64, BYTE, SHORT, MotorolaSINT16, MotorolaSINT32,
        MotorolaSINT64, STRUCTURE, U_INT32, IntelUINT16, IntelUINT32, U_INT64, CHAR, BITVECTOR, UNDEFINED
    }

    public enum ByteOrderEnum
    {
        _INTEL_BYTE_ORDER, _OPPOSITE_INTEL_BYTE_ORDER, _MOTOROLA_BYTE_ORDER, _OPPOSITE_MOTOROLA_BYTE_ORDER, _PDP1117_BYTE_ORDER
    }

    public enum AddressModeEnum { MOT, DIR, REG, PTR, IDX }

    /// <summary>The loaded DD: one node per XML element, handles 1..n in document order.</summary>
    public static class DdCDD
    {
        internal sealed class Node
        {
            public uint Handle;
            public ObjectKindEnum Kind;
            public string Name;
            public string Path;
            public Node Parent;
            public readonly List<Node> Children = new List<Node>();
            public readonly List<KeyValuePair<string, string>> Properties = new List<KeyValuePair<string, string>>();
        }

        private static readonly List<Node> nodes = new List<Node>();
        private static readonly Dictionary<string, uint> paths = new Dictionary<string, uint>();

        /// <summary>Replaces the whole DD by the objects of the given XML file.</summary>
        public static void Load(string xmlPath)
        {
            XElement root = XDocument.Load(xmlPath).Root;
            nodes.Clear();
            paths.Clear();
            Add(root, null);
        }

        public static uint RootHandle => nodes.Count > 0 ? 1u : DdCDDConstants._NOT_A_DDHANDLE;

        /// <summary>Handle of the object at a DD path such as /Pool/RTOS/Os/Tasks/Task1.</summary>
        public static uint Find(string path)
        {
            uint handle;
            return path != null && paths.TryGetValue(path, out handle) ? handle : DdCDDConstants._NOT_A_DDHANDLE;
        }

        internal static Node Get(uint handle) => handle >= 1 && handle <= nodes.Count ? nodes[(int)handle - 1] : null;

        private static Node Add(XElement element, Node parent)
        {
            ObjectKindEnum kind;
            if (!Enum.TryParse(element.Name.LocalName, out kind))
            {
                kind = ObjectKindEnum.Unknown;
            }

            string name = (string)element.Attribute("Name");
            string path = (parent == null ? string.Empty : parent.Path) + "/" + name;
            if (name == null)
            {
                throw new FormatException("DD object <" + element.Name.LocalName + "> at '" + path + "' has no Name.");
            }

            var node = new Node { Handle = (uint)nodes.Count + 1, Kind = kind, Name = name, Path = path, Parent = parent };
            nodes.Add(node);
            paths.TryAdd(path, node.Handle);
            node.Properties.AddRange(element.Attributes().Where(a => a.Name != "Name" && !a.IsNamespaceDeclaration)
                .Select(a => new KeyValuePair<string, string>(a.Name.LocalName, a.Value)));
            node.Children.AddRange(element.Elements().Select(child => Add(child, node)));
            return node;
        }
    }

    /// <summary>A DD object. Getters return 0 and set the value, or 1 and leave it unchanged when the property is missing.</summary>
    public class DSCDDObject
    {
        public DSCDDObject(uint handle)
        {
            Handle = DdCDD.Get(handle) != null ? handle : DdCDDConstants._NOT_A_DDHANDLE;
        }

        /// <summary>Used by the typed classes: the handle stays valid only for an object of that kind.</summary>
        protected DSCDDObject(uint handle, ObjectKindEnum kind)
        {
            Handle = DdCDD.Get(handle)?.Kind == kind ? handle : DdCDDConstants._NOT_A_DDHANDLE;
        }

        public uint Handle { get; }
        public string Name => Node?.Name;
        public ObjectKindEnum ObjectKind => Node?.Kind ?? ObjectKindEnum.Unknown;
        public DSCDDObject Parent => Wrap(Node?.Parent);
        public DSCDDObject FirstChild => GetChildbyIdx(0);
        public DSCDDObject NextSibling => Node?.Parent == null ? null : Parent.GetChildbyIdx(Node.Parent.Children.IndexOf(Node) + 1);
        public int NumOfProperties => Node?.Properties.Count ?? 0;

        private DdCDD.Node Node => DdCDD.Get(Handle);
        private IEnumerable<DdCDD.Node> Children => Node?.Children ?? new List<DdCDD.Node>();

        public DSCDDObject GetChildbyIdx(int idx) => Wrap(Children.ElementAtOrDefault(idx));

        public ushort GetPropertyName(ref string name, int idx)
            => idx < 0 || idx >= NumOfProperties ? (ushort)1 : Set(Node.Properties[idx].Key, ref name);

        public bool HasProperty(string name) => Property(name) != null;
        public ushort GetName(ref string value) => Node == null ? (ushort)1 : Set(Node.Name, ref value);
        public ushort GetDescription(ref string value) => Get("Description", ref value);
        public ushort ReadStringFromDDK(string property, ref string value, int idx) => Get(Indexed(property, idx), ref value);
        public ushort ReadInt16ScalarFromDDK(string property, ref short value, int idx) => Get(Indexed(property, idx), ref value);

        /// <summary>All descendants (depth-first, document order) of the given kind whose name fully matches the regex.</summary>
        public List<uint> GetChildrenByRegExp(string regex, ObjectKindEnum kind, ref ushort err)
        {
            var fullMatch = new Regex("^(?:" + regex + ")$");
            err = (ushort)(Node == null ? 1 : 0);
            return Descendants(Node).Where(n => n.Kind == kind && fullMatch.IsMatch(n.Name)).Select(n => n.Handle).ToList();
        }

        /// <summary>Indices of the auto-rename properties baseName (0), baseName1 (1), ... in property order.</summary>
        public int[] GetIndicesOfAutoRenameProperty(string baseName) => AutoRename(baseName).Select(p => p.Key).ToArray();

        public override bool Equals(object obj) => obj is DSCDDObject other && other.Handle == Handle;
        public override int GetHashCode() => Handle.GetHashCode();

        /// <summary>Name of the auto-rename property with the given index: name (0) or name + index.</summary>
        internal static string Indexed(string name, int idx) => idx == 0 ? name : name + idx.ToString(CultureInfo.InvariantCulture);

        /// <summary>(index, value) of the auto-rename properties baseName, baseName1, ... in property order.</summary>
        internal IEnumerable<KeyValuePair<int, string>> AutoRename(string baseName)
        {
            for (int i = 0; i < NumOfProperties; i++)
            {
                string name = Node.Properties[i].Key;
                string suffix = name.StartsWith(baseName, StringComparison.Ordinal) ? name.Substring(baseName.Length) : null;
                int index = 0;
                if (suffix == string.Empty || (suffix != null && suffix.All(char.IsAsciiDigit)
                    && int.TryParse(suffix, NumberStyles.None, CultureInfo.InvariantCulture, out index)))
                {
                    yield return new KeyValuePair<int, string>(index, Node.Properties[i].Value);
                }
            }
        }

        /// <summary>Sets a found value and returns 0.</summary>
        internal static ushort Set<T>(T found, ref T value)
        {
            value = found;
            return 0;
        }

        internal string Property(string name) => Node?.Properties.FirstOrDefault(p => p.Key == name).Value;

        /// <summary>Reads a property as T (enums by name, the rest invariant); 1 and value unchanged when it is missing.</summary>
        internal ushort Get<T>(string property, ref T value)
        {
            string text = Property(property);
            if (text == null)
            {
                return 1;
            }

            try
            {
                object parsed = typeof(T).IsEnum
                    ? Enum.Parse(typeof(T), text)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return Set((T)parsed, ref value);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                string where = "DD property " + Node.Path + "." + property;
                throw new FormatException(where + ": '" + text + "' is not a " + typeof(T).Name + ".", e);
            }
        }

        /// <summary>The T that the path in a reference property points to; err = 1 and an invalid T when there is none.</summary>
        internal T Target<T>(string property, ref ushort err) where T : DSCDDObject
        {
            var target = (T)Activator.CreateInstance(typeof(T), DdCDD.Find(Property(property)));
            err = (ushort)(target.Handle == DdCDDConstants._NOT_A_DDHANDLE ? 1 : 0);
            return target;
        }

        /// <summary>The child with that name; err = 1 and an invalid object when there is none.</summary>
        internal DSCDDObject Child(string name, ref ushort err) => Child(n => n.Name == name, ref err);

        /// <summary>The first child of that kind; err = 1 and an invalid object when there is none.</summary>
        internal DSCDDObject Child(ObjectKindEnum kind, ref ushort err) => Child(n => n.Kind == kind, ref err);

        private DSCDDObject Child(Func<DdCDD.Node, bool> match, ref ushort err)
        {
            DdCDD.Node child = Children.FirstOrDefault(match);
            err = (ushort)(child == null ? 1 : 0);
            return new DSCDDObject(child?.Handle ?? DdCDDConstants._NOT_A_DDHANDLE);
        }

        internal List<uint> ChildHandles(ObjectKindEnum kind) => Children.Where(n => n.Kind == kind).Select(n => n.Handle).ToList();

        private static DSCDDObject Wrap(DdCDD.Node node) => node == null ? null : new DSCDDObject(node.Handle);

        private static IEnumerable<DdCDD.Node> Descendants(DdCDD.Node node)
            => node == null ? Enumerable.Empty<DdCDD.Node>() : node.Children.SelectMany(c => new[] { c }.Concat(Descendants(c)));
    }

    /// <summary>The children of an object that are of T's kind, in order.</summary>
    public class DdCChildObjectIterator<T> : IEnumerable<T> where T : DSCDDObject
    {
        private readonly DSCDDObject parent;

        public DdCChildObjectIterator(DSCDDObject parent)
        {
            this.parent = parent;
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (DSCDDObject child = parent.FirstChild; child != null; child = child.NextSibling)
            {
                var item = (T)Activator.CreateInstance(typeof(T), child.Handle);
                if (item.Handle != DdCDDConstants._NOT_A_DDHANDLE)
                {
                    yield return item;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DSCDDCounter : DSCDDObject
    {
        public DSCDDCounter(uint handle) : base(handle, ObjectKindEnum.Counter) { }
        public ushort GetMaxAllowedValue(ref uint value) => Get("MaxAllowedValue", ref value);
        public ushort GetMinCycle(ref uint value) => Get("MinCycle", ref value);
        public ushort GetTicksPerBase(ref uint value) => Get("TicksPerBase", ref value);
        public ushort GetTickDuration(ref double value) => Get("TickDuration", ref value);
        public ushort GetSystemTimer(ref bool value) => Get("SystemTimer", ref value);
    }

    public class DSCDDEvent : DSCDDObject
    {
        public DSCDDEvent(uint handle) : base(handle, ObjectKindEnum.Event) { }
        public DSCDDTask GetTaskRefTarget(ref ushort err) => Target<DSCDDTask>("TaskRef", ref err);
    }

    public class DSCDDTask : DSCDDObject
    {
        public DSCDDTask(uint handle) : base(handle, ObjectKindEnum.Task) { }
        public DSCDDObject GetProtectionMechanisms(ref ushort err) => Child("ProtectionMechanisms", ref err);

        public DSCDDProtectionMechanism GetProtectionMechanismRefTarget(string propertyName, ref ushort err)
            => GetProtectionMechanisms(ref err).Target<DSCDDProtectionMechanism>(propertyName, ref err);
    }

    public class DSCDDRTOS : DSCDDObject
    {
        public DSCDDRTOS(uint handle) : base(handle, ObjectKindEnum.RTOS) { }
        public DSCDDObject GetTasks(ref ushort err) => Child("Tasks", ref err);
    }

    public class DSCDDResource : DSCDDObject
    {
        public DSCDDResource(uint handle) : base(handle, ObjectKindEnum.Resource) { }
        public ushort GetKind(ref ResourceKindEnum value) => Get("Kind", ref value);
        public DSCDDResource GetLinkedResourceRefTarget(ref ushort err) => Target<DSCDDResource>("LinkedResourceRef", ref err);
    }

    public class DSCDDAlarm : DSCDDObject
    {
        public DSCDDAlarm(uint handle) : base(handle, ObjectKindEnum.Alarm) { }
        public DSCDDCounter GetCounterRefTarget(ref ushort err) => Target<DSCDDCounter>("CounterRef", ref err);
        public DSCDDObject GetAutoStart(ref ushort err) => Child(ObjectKindEnum.AutoStart, ref err);

        public ushort GetAutoStartStart(ref uint value)
        {
            ushort err = 0;
            return GetAutoStart(ref err).Get("Start", ref value);
        }

        public ushort GetAutoStartCycle(ref uint value)
        {
            ushort err = 0;
            return GetAutoStart(ref err).Get("Cycle", ref value);
        }

        public DSCDDApplicationMode GetApplicationModeRefTarget(int index, ref ushort err)
            => GetAutoStart(ref err).Target<DSCDDApplicationMode>(Indexed("ApplicationModeRef", index), ref err);
    }

    public class DSCDDAction : DSCDDObject
    {
        public DSCDDAction(uint handle) : base(handle, ObjectKindEnum.Action) { }
        public ushort GetActionKind(ref ActionKindEnum value) => Get("ActionKind", ref value);
        public ushort GetCallbackName(ref string value) => Get("CallbackName", ref value);
        public DSCDDTask GetTaskRefTarget(ref ushort err) => Target<DSCDDTask>("TaskRef", ref err);
        public DSCDDEvent GetEventRefTarget(ref ushort err) => Target<DSCDDEvent>("EventRef", ref err);
    }

    public class DSCDDApplicationMode : DSCDDObject
    {
        public DSCDDApplicationMode(uint handle) : base(handle, ObjectKindEnum.ApplicationMode) { }
    }

    public class DSCDDProtectionMechanism : DSCDDObject
    {
        public DSCDDProtectionMechanism(uint handle) : base(handle, ObjectKindEnum.ProtectionMechanism) { }
        public ushort GetKind(ref ProtectionMechanismKindEnum value) => Get("Kind", ref value);
        public DSCDDResource GetResourceRefTarget(ref ushort err) => Target<DSCDDResource>("ResourceRef", ref err);
    }

    public class DSCDDFunctionClass : DSCDDObject
    {
        public DSCDDFunctionClass(uint handle) : base(handle, ObjectKindEnum.FunctionClass) { }
        public ushort GetModule(ref string value) => Get("Module", ref value);
        public ushort GetSectionName(ref string value) => Get("SectionName", ref value);
    }

    public class DSCDDVariableClass : DSCDDObject
    {
        public DSCDDVariableClass(uint handle) : base(handle, ObjectKindEnum.VariableClass) { }
        public ushort GetModule(ref string value) => Get("Module", ref value);
        public ushort GetSectionName(ref string value) => Get("SectionName", ref value);
        public ushort GetConst(ref bool value) => Get("Const", ref value);
        public ushort GetInitAtDefinition(ref bool value) => Get("InitAtDefinition", ref value);
    }

    public class DSCDDSubsystem : DSCDDObject
    {
        public DSCDDSubsystem(uint handle) : base(handle, ObjectKindEnum.Subsystem) { }
    }

    public class DSCDDModule : DSCDDObject
    {
        public DSCDDModule(uint handle) : base(handle, ObjectKindEnum.Module) { }

        public DSCDDObject GetModuleInfo(ref ushort err)
        {
            List<uint> infos = ChildHandles(ObjectKindEnum.ModuleInfo);
            err = (ushort)(infos.Count > 0 ? 0 : 1);
            return new DSCDDObject(infos.Count > 0 ? infos[0] : DdCDDConstants._NOT_A_DDHANDLE);
        }
    }

    public class DSCDDFileInfo : DSCDDObject
    {
        public DSCDDFileInfo(uint handle) : base(handle, ObjectKindEnum.FileInfo) { }
        public ushort GetFileType(ref FileTypeEnum value) => Get("FileType", ref value);
        public ushort GetFileName(ref string value) => Get("FileName", ref value);
    }

    /// <summary>A variable; an idx > 0 reads the auto-rename property name + idx.</summary>
    public class DSCDDVariable : DSCDDObject
    {
        public DSCDDVariable(uint handle) : base(handle, ObjectKindEnum.Variable) { }

        /// <summary>The values of the properties SrcRef, SrcRef1, ... in property order.</summary>
        public ushort GetSrcRefs(ref List<string> value) => Set(AutoRename("SrcRef").Select(p => p.Value).ToList(), ref value);

        public List<uint> GetComponents(ref ushort err)
        {
            err = 0;
            return ChildHandles(ObjectKindEnum.Components);
        }

        public DSCDDTypedef GetTypeTarget(ref ushort err, int idx = 0) => Target<DSCDDTypedef>(Indexed("Type", idx), ref err);

        public ushort GetType(ref uint typeHandle, ushort idx)
        {
            ushort err = 0;
            uint handle = GetTypeTarget(ref err, idx).Handle;
            return err != 0 ? err : Set(handle, ref typeHandle);
        }

        public ushort GetWidth(ref uint value) => Get("Width", ref value);
        public DSCDDScaling GetScalingTarget(ref ushort err, ushort idx) => Target<DSCDDScaling>(Indexed("Scaling", idx), ref err);

        /// <summary>The comma-separated property Keywords.</summary>
        public ushort GetKeywords(ref List<string> value)
        {
            string text = Property("Keywords");
            const StringSplitOptions options = StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries;
            return text == null ? (ushort)1 : Set(text.Split(',', options).ToList(), ref value);
        }

        public ushort GetFormat(ref string value, int idx) => Get(Indexed("Format", idx), ref value);
        public ushort GetMax(ref double value, int idx) => Get(Indexed("Max", idx), ref value);
        public ushort GetMin(ref double value, int idx) => Get(Indexed("Min", idx), ref value);
        public ushort GetExtendedMax(ref double value, int idx) => Get(Indexed("ExtendedMax", idx), ref value);
        public ushort GetExtendedMin(ref double value, int idx) => Get(Indexed("ExtendedMin", idx), ref value);
        public ushort GetByteOrder(ref ByteOrderEnum value) => Get("ByteOrder", ref value);
    }

    public class DSCDDTypedef : DSCDDObject
    {
        public DSCDDTypedef(uint handle) : base(handle, ObjectKindEnum.Typedef) { }
        public ushort GetBaseType(ref BaseTypeEnum value) => Get("BaseType", ref value);
        public ushort GetAddressMode(ref AddressModeEnum value) => Get("AddressMode", ref value);
    }

    public class DSCDDScaling : DSCDDObject
    {
        public DSCDDScaling(uint handle) : base(handle, ObjectKindEnum.Scaling) { }
        public ushort GetFormat(ref string value) => Get("Format", ref value);
        public DSCDDUnit GetUnitRefTarget(ref ushort err) => Target<DSCDDUnit>("UnitRef", ref err);
        public ushort GetLsb(ref double value) => Get("LSB", ref value);
        public ushort GetOffset(ref double value) => Get("Offset", ref value);
    }

    public class DSCDDUnit : DSCDDObject
    {
        public DSCDDUnit(uint handle) : base(handle, ObjectKindEnum.Unit) { }
    }

    public class DSCDDVariableGroup : DSCDDObject
    {
        public DSCDDVariableGroup(uint handle) : base(handle, ObjectKindEnum.VariableGroup) { }

        public DSCDDVariableGroup(string path, ref ushort err) : this(DdCDD.Find(path))
        {
            err = (ushort)(Handle == DdCDDConstants._NOT_A_DDHANDLE ? 1 : 0);
        }

        public DSCDDVariable GetVariableRefTarget(string propertyName, ref ushort err) => Target<DSCDDVariable>(propertyName, ref err);
    }
}
