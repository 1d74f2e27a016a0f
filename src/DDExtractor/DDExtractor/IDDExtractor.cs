using System.Collections.Generic;
using torneTec.SystemDesk.Components.RteView.RteViewEntities;
using torneTec.SystemDesk.Entities.EcuConfigurations;

namespace torneTec.SystemDesk.Components.DDExtractor
{
    /// <summary>
    /// The service of the DDExtractor component: the RTE generator registers one extractor per DD object,
    /// then Extract writes the DD's content into the ECU configuration and the software-component model.
    /// </summary>
    public interface IDDExtractor
    {
        /// <summary>
        /// Gets the ECU configuration being extracted into.
        /// </summary>
        EcuConfiguration EcuConfiguration { get; }

        void Clear();

        void AddOsEventExtractor(uint ddEventID, RteViewEvent rteEvent);

        void AddOsEventExtractor(uint ddEventID, RteRunnable rteRunnable);

        void AddOsEventExtractor(uint ddEventID);

        void AddOsCounterExtractor(uint ddCounterId);

        void AddOsResourceExtractor(uint ddResourceId);

        void AddOsAlarmExtractor(uint ddAlarmId);

        void AddGeneratedFilesExtractor(uint ddId, ModuleConfiguration rteOrSchM);

        void AddMemorySectionExtractor(uint ddId, RteSwAddrMethod swAddrMethode);

        void AddGeneratedVariableExtractor(uint ddVariableID);

        void AddGeneratedSymbolExtractor(uint ddSymbolID);

        void AddExclusiveAreaImplementationExtractor(uint ddId, RteExclusiveArea ea);

        void AddIrvAccessExtractor(uint ddProtectionId, RteIrvPort irvPort);

        void Extract(IRte rteConfigurationWrapper, object rteConfiguration, object osConfiguration, object schMConfiguration, List<RteBaseType> targetBaseTypes);
    }
}
