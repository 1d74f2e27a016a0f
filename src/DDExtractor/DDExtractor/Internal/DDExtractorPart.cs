/*
 * Collects extractor objects through the Add methods and then runs them all in one Extract call
 * against an RTE wrapper and, when given, an OS module wrapper. Extract builds and imports the OS
 * wrapper, runs the OS extractors, and matches exclusive-area and inter-runnable-variable
 * extractors to wrapper entries by qualified path. It then creates or reuses the RTE and SchM
 * implementations, fills an optional variable description, and routes generated-file and
 * memory-section extractors to the matching implementation. Once the try block is entered, its
 * finally block exports the wrappers, empties every registration and resets ecuConfiguration, so
 * each set of registrations serves one extraction.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Linq;
using torneTec.SystemDesk.Components.DDExtractor.Exceptions;
using torneTec.SystemDesk.Components.DDExtractor.Resources;
using dsdddotnetapi;
using torneTec.SystemDesk.Components.RteView.RteViewEntities;
using torneTec.SystemDesk.Components.RteGenerationController.ExportedTypes;
using torneTec.SystemDesk.Components.TLView.ExportedTypes;
using torneTec.SystemDesk.Components.VariableDescriptionServices.ExportedTypes;
using torneTec.SystemDesk.Core;
using torneTec.SystemDesk.DDExtractor.Messages;
using torneTec.SystemDesk.Entities.EcuConfigurations;
using torneTec.SystemDesk.Entities.EntityFoundation;
using torneTec.SystemDesk.Entities.EntityFoundation.Core;
using torneTec.SystemDesk.Entities.EntityFoundation.RawEntities;
using torneTec.SystemDesk.Entities.EntityFoundation.TypedElements;
using torneTec.SystemDesk.Entities.SoftwareSystems;
using torneTec.SystemDesk.Entities.SoftwareSystems.Implementation;
using torneTec.SystemDesk.Entities.SoftwareSystems.InternalBehaviour;
using torneTec.SystemDesk.Entities.SoftwareSystems.SoftwareComponent;
using torneTec.SystemDesk.Entities.Systems.ConnectionAnalysis;
using torneTec.SystemDesk.Libraries.EcuConfigurationServices.WrapperEntityImportExport;
using torneTec.Common.BasicVarDesc;
using torneTec.CmnEcuConfigBaseServices;
using torneTec.CmnEcuConfigBaseServices.Messages;

namespace torneTec.SystemDesk.Components.DDExtractor.Internal
{
  /// <summary>
  /// This class provides functions to export function modeling objects into data dictionary.
  /// </summary>
  public class DDExtractorPart : IDDExtractor, torneTec.SystemDesk.Components.TLView.ExportedTypes.IDDExtractor
  {
    #region Private members

    /// <summary>
    /// Assigned at the start of Extract from the owner of the RTE module configuration and set back
    /// to null in its finally block, so the property holds a value only while an extraction runs.
    /// </summary>
    private EcuConfiguration ecuConfiguration;
    /// <summary>
    /// The lists below accept repeated IDs; each registration produces its own extractor.
    /// </summary>
    private List<OSEventExtractor> osEventExtractors = new List<OSEventExtractor>();
    private List<OSResourceExtractor> osResourceExtractors = new List<OSResourceExtractor>();
    private List<OSAlarmExtractor> osAlarmExtractors = new List<OSAlarmExtractor>();
    private List<OSCounterExtractor> osCounterExtractors = new List<OSCounterExtractor>();
    private List<GeneratedFilesExtractor> generatedFilesExtractors = new List<GeneratedFilesExtractor>();
    private List<GeneratedVariableExtractor> generatedVariableExtractors = new List<GeneratedVariableExtractor>();
    private List<GeneratedSymbolExtractor> generatedSymbolExtractors = new List<GeneratedSymbolExtractor>();
    /// <summary>
    /// Keyed by data dictionary ID; AddMemorySectionExtractor keeps the first extractor for an ID
    /// and ignores later ones.
    /// </summary>
    private Dictionary<uint, MemorySectionExtractor> generatedMemorySectionExtractors = new Dictionary<uint, MemorySectionExtractor>();
    /// <summary>
    /// Keyed by the exclusive area itself, so a second registration for the same area is ignored
    /// even with a different ID.
    /// </summary>
    private Dictionary<RteExclusiveArea, ExclusiveAreaImplementationExtractor> exclusiveAreaImplementationExtractors = new Dictionary<RteExclusiveArea, ExclusiveAreaImplementationExtractor>();
    /// <summary>
    /// Keyed by the qualified full path of the IRV port's entity, which Extract compares with each
    /// wrapper variable's InterRunnableVariableRef.
    /// </summary>
    private Dictionary<string, IrvAccessExtractor> irvExtractors = new Dictionary<string, IrvAccessExtractor>();
    /// <summary>
    /// When left null, Extract skips building the variable description entirely.
    /// </summary>
    private IVariableDescriptionServices rpVariableDescriptionServices;

    #endregion

    #region Public Properties

    public EcuConfiguration EcuConfiguration
    {
      get
      { return ecuConfiguration; }
    }

    public IVariableDescriptionServices RpVariableDescriptionServices
    {
      get
      {
        return rpVariableDescriptionServices;
      }
      set
      {
        rpVariableDescriptionServices = value;
      }
    }
    #endregion

    #region Public Functions

    /// <summary>
    /// Clears all member variables
    /// </summary>
    public void Clear()
    {
      // ecuConfiguration is not touched here; Extract resets it separately after calling Clear.
      osEventExtractors.Clear();
      osResourceExtractors.Clear();
      osAlarmExtractors.Clear();
      osCounterExtractors.Clear();
      generatedFilesExtractors.Clear();
      generatedVariableExtractors.Clear();
      generatedSymbolExtractors.Clear();
      exclusiveAreaImplementationExtractors.Clear();
      generatedMemorySectionExtractors.Clear();
      irvExtractors.Clear();
    }

    /// <summary>
    /// Adds a new OsEventExtractor for PeriodicEvents or InitRunnable.
    /// </summary>
    /// <param name="ddEventID"></param>
    /// <param name="rteEvent"></param>
    public void AddOsEventExtractor(uint ddEventID, RteViewEvent rteEvent)
    {
      // Owner is set before the extractor joins the list; the other Add methods set it right after
      // adding, which is still before Extract can run them.
      var extractor = new OSEventExtractor(ddEventID, rteEvent) { Owner = this };
      osEventExtractors.Add(extractor);
    }

    /// <summary>
    /// Adds a new OsEventExtractor for AperiodicEvents.
    /// </summary>
    /// <param name="ddEventID"></param>
    /// <param name="rteRunnable"></param>
    public void AddOsEventExtractor(uint ddEventID, RteRunnable rteRunnable)
    {
      var extractor = new OSEventExtractor(ddEventID, rteRunnable) { Owner = this };
      osEventExtractors.Add(extractor);
    }

    /// <summary>
    /// Adds a new OsEventExtractor for ModeSwitchAckEvents.
    /// </summary>
    /// <param name="ddEventID"></param>
    public void AddOsEventExtractor(uint ddEventID)
    {
      var extractor = new OSEventExtractor(ddEventID) { Owner = this };
      osEventExtractors.Add(extractor);
    }

    /// <summary>
    /// Add a new OsCounterExtractor
    /// </summary>
    /// <param name="ddCounterId"></param>
    public void AddOsCounterExtractor(uint ddCounterId)
    {
      var extractor = new OSCounterExtractor(ddCounterId);
      osCounterExtractors.Add(extractor);
      extractor.Owner = this;

    }

    /// <summary>
    /// Add a new OsResourceEventExtractor
    /// </summary>
    /// <param name="ddResourceId"></param>
    public void AddOsResourceExtractor(uint ddResourceId)
    {
      var extractor = new OSResourceExtractor(ddResourceId);
      osResourceExtractors.Add(extractor);
      extractor.Owner = this;
    }

    /// <summary>
    /// Add a new OsAlarmExtractor
    /// </summary>
    /// <param name="ddAlarmId"></param>
    public void AddOsAlarmExtractor(uint ddAlarmId)
    {
      // The second constructor argument is always null for alarms registered here.
      OSAlarmExtractor extractor = new OSAlarmExtractor(ddAlarmId, null);
      osAlarmExtractors.Add(extractor);
      extractor.Owner = this;
    }

    /// <summary>
    /// The module passed here is later compared by reference with the RTE and SchM configurations
    /// given to Extract; an extractor matching neither is never run.
    /// </summary>
    public void AddGeneratedFilesExtractor(uint ddId, ModuleConfiguration rteOrSchM)
    {
      GeneratedFilesExtractor extractor = new GeneratedFilesExtractor(ddId, rteOrSchM);
      generatedFilesExtractors.Add(extractor);
      extractor.Owner = this;
    }

    public void AddMemorySectionExtractor(uint ddId, RteSwAddrMethod swAddrMethode)
    {
      // Duplicate IDs are dropped, keeping the first address method registered for that ID.
      if (!generatedMemorySectionExtractors.ContainsKey(ddId))
      {
        MemorySectionExtractor extractor = new MemorySectionExtractor(ddId, swAddrMethode);
        generatedMemorySectionExtractors.Add(ddId, extractor);
      }
    }

    public void AddGeneratedVariableExtractor(uint ddVariableID)
    {
      GeneratedVariableExtractor extractor = new GeneratedVariableExtractor(ddVariableID);
      generatedVariableExtractors.Add(extractor);
      extractor.Owner = this;
    }

    public void AddGeneratedSymbolExtractor(uint ddSymbolID)
    {
      GeneratedSymbolExtractor extractor = new GeneratedSymbolExtractor(ddSymbolID);
      generatedSymbolExtractors.Add(extractor);
      extractor.Owner = this;
    }

    public void AddExclusiveAreaImplementationExtractor(uint ddId, RteExclusiveArea ea)
    {
      if (!exclusiveAreaImplementationExtractors.ContainsKey(ea))
      {
        ExclusiveAreaImplementationExtractor extractor = new ExclusiveAreaImplementationExtractor(ddId, ea);
        exclusiveAreaImplementationExtractors.Add(ea, extractor);
      }
    }

    public void AddIrvAccessExtractor(uint ddProtectionId, RteIrvPort irvPort)
    {
      // The port's entity supplies the key; the ID stored is its full path, not the port object.
      INamedEntity baseElement = irvPort.SystemDeskEntity as INamedEntity;
      string id = baseElement.QualifiedName.FullPath;
      if (!irvExtractors.ContainsKey(id))
      {
        IrvAccessExtractor extractor = new IrvAccessExtractor(ddProtectionId, id);
        irvExtractors.Add(id, extractor);
      }
    }

    /// <summary>
    /// Exports all contents of the DD model into the output model.
    /// </summary>
    public void Extract(IRte rteConfigurationWrapper, object rteConfiguration, object osConfiguration, object schMConfiguration, List<RteBaseType> targetBaseTypes)
    {
      // A null or non-ModuleConfiguration OS or SchM argument becomes null here, and the OS and
      // SchM steps are then skipped.
      ModuleConfiguration rteModuleConfiguration = rteConfiguration as ModuleConfiguration;
      ModuleConfiguration osModuleConfiguration = osConfiguration as ModuleConfiguration;
      ModuleConfiguration schMModuleConfiguration = schMConfiguration as ModuleConfiguration;

      ecuConfiguration = rteModuleConfiguration.Owner as EcuConfiguration;

      VariableDescription rpVariableDescription = null;

      IOs osConfigurationWrapper = null;
      // The OS wrapper is generated from the module's definition file and reference; without an OS
      // configuration, no OS extractor runs and nothing OS-related is exported.
      if (osModuleConfiguration != null)
      {
        List<IMessage> messages;
        osConfigurationWrapper = WrapperGenerator.CreateNewModuleClass(osModuleConfiguration.DefinitionFilename, osModuleConfiguration.DefinitionReference, typeof(IOs), null, out messages) as IOs;

        // On failure the generator's messages and an error are submitted, and the method returns
        // before the try block, so no export happens and the registered extractors are not
        // cleared.
        if (osConfigurationWrapper == null)
        {
          foreach (var m in messages)
          {
            m.ToRawMessage().Submit();
          }

          string encodeStringMenuOSModule = MessageForwarder.EncodeParameterLinkInfo("entity", osModuleConfiguration);
          (new OsConfigNotSupportedErrorMessage(osModuleConfiguration.Name, encodeStringMenuOSModule)).Submit();
          return;
        }

        // The wrapper is filled from the OS module configuration before any extractor reads it.
        EntityImport.Import(osModuleConfiguration, osConfigurationWrapper, true);
      }

      // Shared by the exclusive-area and IRV lookup loops below.
      string key;
      try
      {
        if (osConfigurationWrapper != null)
        {
          // The four OS extractor kinds each run as a whole list against both wrappers.
          OSEventExtractor.Extract(rteConfigurationWrapper, osConfigurationWrapper, osEventExtractors);
          OSCounterExtractor.Extract(rteConfigurationWrapper, osConfigurationWrapper, osCounterExtractors);
          OSResourceExtractor.Extract(rteConfigurationWrapper, osConfigurationWrapper, osResourceExtractors);
          OSAlarmExtractor.Extract(rteConfigurationWrapper, osConfigurationWrapper, osAlarmExtractors);
        }

        if (exclusiveAreaImplementationExtractors.Count > 0)
        {
          // Maps ExclusiveAreaRef to its implementation; when several component instances refer to
          // the same area, the first instance visited wins.
          var implementationDictionary = new Dictionary<string, IExclusiveAreaImplementation>();
          foreach (ISwComponentInstance instance in rteConfigurationWrapper.SwComponentInstance)
          {
            foreach (IExclusiveAreaImplementation eaImplementation in instance.ExclusiveAreaImplementation)
            {
              key = eaImplementation.ExclusiveAreaRef;
              if (!implementationDictionary.ContainsKey(key))
              {
                implementationDictionary.Add(key, eaImplementation);
              }
            }
          }

          foreach (ExclusiveAreaImplementationExtractor extractor in exclusiveAreaImplementationExtractors.Values)
          {
            var ea = extractor.RteViewEntity as RteExclusiveArea;
            if (null != ea)
            {
              // The area's qualified full path must equal an ExclusiveAreaRef; extractors without
              // a matching implementation are left unrun.
              string id = (ea.SystemDeskEntity as INamedEntity).QualifiedName.FullPath;

              if(implementationDictionary.ContainsKey(id))
              {
                extractor.Entity = implementationDictionary[id];
                extractor.Extract(rteConfigurationWrapper, osConfigurationWrapper);
              }
            }
          }
        }

        if (irvExtractors.Count > 0)
        {
          // Same lookup scheme as for exclusive areas, keyed by InterRunnableVariableRef with the
          // first instance's variable kept.
          var irvDictionary = new Dictionary<string, IRteInterrunableVariable>();
          foreach (ISwComponentInstance instance in rteConfigurationWrapper.SwComponentInstance)
          {
            foreach (IRteInterrunableVariable irv in instance.RteInterrunableVariable)
            {
              key = irv.InterRunnableVariableRef;
              if (!irvDictionary.ContainsKey(key))
              {
                irvDictionary.Add(key, irv);
              }
            }
          }

          foreach (IrvAccessExtractor extractor in irvExtractors.Values)
          {
            // RteViewEntity holds the path string stored by AddIrvAccessExtractor.
            string id = extractor.RteViewEntity as string;
            if (irvDictionary.ContainsKey(id))
            {
              extractor.Entity = irvDictionary[id];
              extractor.Extract(rteConfigurationWrapper, osConfigurationWrapper);
            }
          }
        }

        // filesExtractor are shareable between app and sched modules
        // so if there are no files extractors we don't need to generate files
        ImplementationEntityValue implementation
          = this.createOrUpdateComponent(rteModuleConfiguration, "RteSwc");

        ((Module)rteConfigurationWrapper).ImplementationRef = implementation.QualifiedName;

        // The implementation's owner is the internal behaviour, whose owning component's name
        // becomes the root node name of the variable description.
        var internalBehaviourEntityValue = implementation.Owner as InternalBehaviourEntityValue;

        if (null != RpVariableDescriptionServices)
        {
          rpVariableDescription = RpVariableDescriptionServices.CreateNewVariableDescription();

          rpVariableDescription.RootNode.Name = (internalBehaviourEntityValue.Owner as INamedEntity).Name;

          targetBaseTypes.ToDictionary((RteBaseType baseType) => baseType.TypeKind);
          // The symbol extractor receives this table by ref and fills it; the variable extractor
          // reads it afterwards, so the symbol step must come first.
          Dictionary<string, XmlDocument> variableMappingTable = new Dictionary<string, XmlDocument>();

          GeneratedSymbolExtractor.Extract(generatedSymbolExtractors, rpVariableDescription, ref variableMappingTable);
          GeneratedVariableExtractor.Extract(generatedVariableExtractors, rpVariableDescription, variableMappingTable);

          // Stores the finished description in the mapping table of the RTE component's internal
          // behaviour.
          RpVariableDescriptionServices.UpdateMappingTable(internalBehaviourEntityValue, rpVariableDescription);
        }

        // A SchM implementation exists only when a SchM module configuration was passed in.
        ImplementationEntityValue schMImplementation = null;
        if (schMModuleConfiguration != null)
        {
          schMImplementation = this.createOrUpdateComponent(schMModuleConfiguration, "SchMSwc");
        }

        if (generatedFilesExtractors.Count > 0)
        {
          foreach (GeneratedFilesExtractor extractor in generatedFilesExtractors)
          {
            // Reference comparison picks the target: the RTE module goes to the RTE
            // implementation, otherwise the SchM one if present; code descriptors are cleared
            // before the extractor writes new ones.
            if (extractor.ModuleConfiguration == rteModuleConfiguration)
            {
              implementation.ClearCodeDescriptors();
              extractor.Entity = implementation;
              extractor.Extract(rteConfigurationWrapper, null);
            }
            else
            {
              if (null != schMImplementation && extractor.ModuleConfiguration == schMModuleConfiguration)
              {
                schMImplementation.ClearCodeDescriptors();
                extractor.Entity = schMImplementation;
                extractor.Extract(rteConfigurationWrapper, null);
              }
            }
          }
        }

        // Existing memory sections are emptied in both implementations so that only sections from
        // this run remain.
        if (null != implementation.ResourceConsumption && null != implementation.ResourceConsumption.MemorySections)
        {
          implementation.ResourceConsumption.MemorySections.ClearList();
        }

        if (null != schMImplementation && null != schMImplementation.ResourceConsumption && null != schMImplementation.ResourceConsumption.MemorySections)
        {
          schMImplementation.ResourceConsumption.MemorySections.ClearList();
        }

        if (generatedMemorySectionExtractors.Count > 0)
        {
          // Resource consumption objects are created on demand because they become the extractors'
          // target entities.
          if (implementation.ResourceConsumption == null)
          {
            implementation.SetNewResourceConsumption();
          }
          if (schMImplementation != null && schMImplementation.ResourceConsumption == null)
          {
            schMImplementation.SetNewResourceConsumption();
          }

          foreach (MemorySectionExtractor extractor in generatedMemorySectionExtractors.Values)
          {
            string module = extractor.GetModule();
            // Sections whose module starts with "SchM", for example "SchM_Can", go to the SchM
            // implementation; an empty module or one like "Rte" goes to the RTE implementation.
            // SchM sections are dropped when there is no SchM implementation.
            if (string.IsNullOrEmpty(module) || !module.StartsWith("SchM"))
            {
              extractor.Entity = implementation.ResourceConsumption;
              extractor.Extract(null, null);
            }
            else
            {
              if (null != schMImplementation)
              {
                extractor.Entity = schMImplementation.ResourceConsumption;
                extractor.Extract(null, null);
              }
            }
          }
        }
        else
        {
          // With no memory section extractors, the RTE implementation gets a new resource
          // consumption, and the SchM implementation's old one is deleted before a new one is set.
          implementation.SetNewResourceConsumption();
          if (null != schMImplementation)
          {
            if (null != schMImplementation.ResourceConsumption)
            {
              schMImplementation.ResourceConsumption.Delete();
            }
            schMImplementation.SetNewResourceConsumption();
          }
        }
      }
      finally
      {
        // export datadictionary wrapper and write it out in the file
        if (null != osConfigurationWrapper)
        {
          // Runs even when an extractor throws, writing the OS wrapper back only if one was built.
          EntityExport.Export(osModuleConfiguration, osConfigurationWrapper);
        }
        if (null != rteConfigurationWrapper && null != rteModuleConfiguration)
        {
          // The RTE wrapper is exported as an IModule into the RTE module configuration.
          EntityExport.Export(rteModuleConfiguration, rteConfigurationWrapper as IModule);
        }
        // Emptying the registrations and resetting the configuration makes the next Extract start
        // with no extractors.
        Clear();
        ecuConfiguration = null;
      }
    }

    #endregion

    /// <summary>
    /// Returns the implementation recorded as the module's description, or finds or creates a BSW
    /// component named defaultName with an internal behaviour and implementation, then records that
    /// implementation as the module's description.
    /// </summary>
    private ImplementationEntityValue createOrUpdateComponent(ModuleConfiguration moduleConfiguration, string defaultName)
    {
      ImplementationEntityValue implementation = null;

      // rte component
      if (null != moduleConfiguration.ModuleDescription)
      {
        implementation = moduleConfiguration.ModuleDescription;

        // For a library-linked implementation, the owning atomic component is reached through the
        // internal behaviour and has its library link disabled before extraction changes it.
        if (implementation.HasLibraryLink)
        {
          var comp =
            (implementation.Owner as InternalBehaviourEntityValue).Owner as AtomicSoftwareComponentValue;

          comp.DisableLibraryLink();
        }
      }
      // create rte component
      else
      {
        EcuConfiguration ecuConfiguration = moduleConfiguration.Owner as EcuConfiguration;
        // The ECU software composition is created on demand because new components are added to it
        // below.
        if (null == ecuConfiguration.EcuSWComposition)
        {
          ecuConfiguration.EcuSWComposition = new EcuSoftwareCompositionValue(ecuConfiguration);
        }

        // find component with the default name
        AtomicSoftwareComponentValue component = null;
        // The first BSW component whose name equals defaultName is reused.
        foreach (AtomicSoftwareComponentValue tempComp in ecuConfiguration.GetBswSoftwareComponents<AtomicSoftwareComponentValue>())
        {
          if (tempComp.Name == defaultName)
          {
            component = tempComp;
            break;
          }
        }

        // create rte component
        if (null == component)
        {
          component = ecuConfiguration.EcuSWComposition.AddNewAtomicSoftwareComponentValue();
          // After a component is added, the owning system's connection analysis timestamp is
          // updated for the syntactic analysis type.
          ecuConfiguration.OwnerSystemValue.UpdateLastConnectionAnalysisTimestamp(ConnectionAnalyzer.AnalysisType.SyntacAnalysisType);
          component.Name = defaultName;
        }

        // Set on every call, whether the component was reused or newly created.
        component.BasicSoftwareComponentKind = BasicSoftwareComponentKind.APPLICATIONSOFTWARECOMPONENT;

        //by the definition of the RTE component, create
        //an InternalBehaviour and an Implementation
        InternalBehaviourEntityValue internalBehaviour = ecuConfiguration.GetSelectedInternalBehavior(component);
        // The currently selected internal behaviour is reused; a new one is added only when none
        // is selected.
        if (null == internalBehaviour)
        {
          internalBehaviour = component.AddNewInternalBehaviour() as InternalBehaviourEntityValue;
        }

        // Likewise, the selected implementation is reused, and a new one is added to the internal
        // behaviour only when none is selected.
        implementation = ecuConfiguration.GetSelectedImplementation(component) as ImplementationEntityValue;
        if (null == implementation)
        {

          implementation = internalBehaviour.AddNewImplementation() as ImplementationEntityValue;
        }

      }

      // Recording the implementation here makes the next call for this module take the reuse
      // branch.
      moduleConfiguration.ModuleDescription = implementation;
      return implementation;
    }
  }
}
