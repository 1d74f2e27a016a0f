// Stand-in for the variable-description library (torneTec.Common.BasicVarDesc / DataTypes): collections that hold what is added, with validation.
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using torneTec.Common.DataTypes;

namespace torneTec.Common.DataTypes
{
    public enum BaseType
    {
        Undefined, sLong8, sLong16, sLong32, sLong64, sLong16Motorola, sLong32Motorola, sLong64Motorola,
        uLong8, uLong16, uLong32, uLong64, Float32, Float64
    }
}

namespace torneTec.Common.BasicVarDesc
{
    public enum VDBlockGroupTypeConstants { Group, Function }
    public enum VDVariableClassificationConstants { Auto, Reference, Definition, ReferenceMeasurement, Input, Output, Local }
    public enum VDByteOrderConstants { Undefined, LeastSignificantByteFirst, MostSignificantByteFirst }
    public enum VDAddressModeConstants { RecordLayout, Direct, Register, Pointer, Indexed }
    public enum VDAlignmentConstants { AlignmentDefault }
    public enum VDValidationLevelConstants { ExternalDatabase }
    public enum VDVariableKindConstants { Measurement, Characteristic }

    public class ValidationResult
    {
        public string ObjectName { get; set; }
        public string PropertyName { get; set; }
        public string Reason { get; set; }
    }

    public class ValidationResults : List<ValidationResult>
    {
        // Records a fault when the condition holds.
        internal void Check(bool fault, string objectName, string propertyName, string reason)
        {
            if (fault)
            {
                Add(new ValidationResult { ObjectName = objectName ?? string.Empty, PropertyName = propertyName, Reason = reason });
            }
        }

        // A valid element gives null.
        internal ValidationResults OrNull()
        {
            return Count == 0 ? null : this;
        }
    }

    public interface Typedef
    {
        string Name { get; set; }
        BaseType BaseType { get; set; }
        string Description { get; set; }
        VDAddressModeConstants AddressMode { get; set; }
        VDAlignmentConstants Alignment { get; set; }
        ValidationResults Validate(VDValidationLevelConstants level);
    }

    public class TypedefClass : Typedef
    {
        public string Name { get; set; }
        public BaseType BaseType { get; set; }
        public string Description { get; set; }
        public VDAddressModeConstants AddressMode { get; set; }
        public VDAlignmentConstants Alignment { get; set; }

        public ValidationResults Validate(VDValidationLevelConstants level)
        {
            ValidationResults results = new ValidationResults();
            results.Check(string.IsNullOrEmpty(Name), Name, "Name", "The name must not be empty.");
            return results.OrNull();
        }
    }

    public interface IVDScaling
    {
        string Name { get; set; }
        double LSB { get; set; }
        double Offset { get; set; }
        string Unit { get; set; }
        string Format { get; set; }
        ValidationResults Validate(VDValidationLevelConstants level);
    }

    public class ScalingClass : IVDScaling
    {
        public string Name { get; set; }
        public double LSB { get; set; }
        public double Offset { get; set; }
        public string Unit { get; set; }
        public string Format { get; set; }

        public ValidationResults Validate(VDValidationLevelConstants level)
        {
            ValidationResults results = new ValidationResults();
            results.Check(string.IsNullOrEmpty(Name), Name, "Name", "The name must not be empty.");
            results.Check(LSB == 0, Name, "LSB", "The LSB must not be zero.");
            return results.OrNull();
        }
    }

    // A limit that was never set is NaN.
    public class LimitInfo
    {
        public double Min { get; set; } = double.NaN;
        public double Max { get; set; } = double.NaN;
        public double MinWeak { get; set; } = double.NaN;
        public double MaxWeak { get; set; } = double.NaN;
    }

    public interface IVDVariable
    {
        string Name { get; set; }
        VDVariableKindConstants Kind { get; set; }
        Typedef Typedef { get; set; }
        IVDScaling Scaling { get; set; }
        VDByteOrderConstants ByteOrder { get; set; }
        LimitInfo LimitInfo { get; }
        // Type information of the structure the variable is a component of; null if it is none.
        XmlDocument TypeInformation { get; set; }
        List<BlockGroup> ReferencingBlockGroups { get; }
        ValidationResults Validate(VDValidationLevelConstants level);
    }

    public class VariableClass : IVDVariable
    {
        public string Name { get; set; }
        public VDVariableKindConstants Kind { get; set; }
        public Typedef Typedef { get; set; }
        public IVDScaling Scaling { get; set; }
        public VDByteOrderConstants ByteOrder { get; set; }
        public LimitInfo LimitInfo { get; } = new LimitInfo();
        public XmlDocument TypeInformation { get; set; }
        public List<BlockGroup> ReferencingBlockGroups { get; } = new List<BlockGroup>();

        public ValidationResults Validate(VDValidationLevelConstants level)
        {
            ValidationResults results = new ValidationResults();
            results.Check(string.IsNullOrEmpty(Name), Name, "Name", "The name must not be empty.");
            results.Check(Typedef == null, Name, "Typedef", "The variable has no type.");
            // NaN (not set) compares false, so only two set limits are checked.
            results.Check(LimitInfo.Min > LimitInfo.Max, Name, "LimitInfo", "The minimum must not be greater than the maximum.");
            return results.OrNull();
        }
    }

    public interface IVDVariableReference
    {
        IVDVariable Variable { get; }
        VDVariableClassificationConstants Classification { get; set; }
    }

    public interface BlockGroup
    {
        string Name { get; set; }
        VDBlockGroupTypeConstants Type { get; set; }
        BlockGroups SubGroups { get; }
        VariableReferences Variables { get; }
    }

    public class BlockGroupClass : BlockGroup
    {
        public string Name { get; set; }
        public VDBlockGroupTypeConstants Type { get; set; }
        public BlockGroups SubGroups { get; } = new BlockGroups();
        public VariableReferences Variables { get; } = new VariableReferences();
    }

    public class VDCollection<T> : IEnumerable<T>
    {
        protected readonly List<T> items = new List<T>();

        public T Add(T item)
        {
            items.Add(item);
            return item;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Typedefs : VDCollection<Typedef> { }
    public class Scalings : VDCollection<IVDScaling> { }
    public class Variables : VDCollection<IVDVariable> { }
    public class BlockGroups : VDCollection<BlockGroup> { }

    public class VariableReferences : VDCollection<IVDVariableReference>
    {
        public IVDVariableReference AddReference(IVDVariable variable)
        {
            return Add(new VariableReference(variable));
        }

        private class VariableReference : IVDVariableReference
        {
            public VariableReference(IVDVariable variable)
            {
                Variable = variable;
            }

            public IVDVariable Variable { get; }
            public VDVariableClassificationConstants Classification { get; set; }
        }
    }

    public class VariableDescription
    {
        public BlockGroup RootNode { get; } = new BlockGroupClass();
        public Typedefs Typedefs { get; } = new Typedefs();
        public Scalings Scalings { get; } = new Scalings();
        public Variables Variables { get; } = new Variables();
    }
}
