// Stand-in for the host program's RTE view entities (RteView.RteViewEntities), its variable-description service
// (VariableDescriptionServices.ExportedTypes) and TLView's IDDExtractor service type.
using System.Collections.Generic;
using torneTec.Common.BasicVarDesc;
using torneTec.SystemDesk.Entities.SoftwareSystems.InternalBehaviour;

namespace torneTec.SystemDesk.Components.RteView.RteViewEntities
{
    /// <summary>An RTE view entity: it stands for an entity of the SystemDesk model.</summary>
    public abstract class RteViewEntity
    {
        public object SystemDeskEntity { get; set; }

        public string Description { get; set; }
    }

    public class RteViewEvent : RteViewEntity { }

    public class RteDataReceivedEvent : RteViewEvent
    {
        public object WaitPoint { get; set; }
    }

    public class RteAsynchronousServerCallReturnsEvent : RteViewEvent
    {
        public object WaitPoint { get; set; }
    }

    public class RteDataSendCompletedEvent : RteViewEvent
    {
        public object WaitPoint { get; set; }
    }

    public class RteRunnable : RteViewEntity { }

    public class RteExclusiveArea : RteViewEntity { }

    public class RteIrvPort : RteViewEntity { }

    public class RteSwAddrMethod : RteViewEntity { }

    public class RteBaseType
    {
        public string TypeKind { get; set; }
    }
}

namespace torneTec.SystemDesk.Components.VariableDescriptionServices.ExportedTypes
{
    public interface IVariableDescriptionServices
    {
        VariableDescription CreateNewVariableDescription();

        void UpdateMappingTable(InternalBehaviourEntityValue internalBehaviour, VariableDescription variableDescription);
    }

    /// <summary>Keeps the variable description it is given for each internal behaviour.</summary>
    public class VariableDescriptionService : IVariableDescriptionServices
    {
        public Dictionary<InternalBehaviourEntityValue, VariableDescription> MappingTables { get; } = new Dictionary<InternalBehaviourEntityValue, VariableDescription>();

        public VariableDescription CreateNewVariableDescription()
        {
            return new VariableDescription();
        }

        public void UpdateMappingTable(InternalBehaviourEntityValue internalBehaviour, VariableDescription variableDescription)
        {
            MappingTables[internalBehaviour] = variableDescription;
        }
    }
}

namespace torneTec.SystemDesk.Components.TLView.ExportedTypes
{
    /// <summary>TLView's DD extractor service type (no members: nothing calls them).</summary>
    public interface IDDExtractor { }
}
