using System.Collections.Generic;
using dsdddotnetapi;
using torneTec.CmnEcuConfigBaseServices;
using torneTec.SystemDesk.Components.RteGenerationController.ExportedTypes;

namespace torneTec.SystemDesk.Components.DDExtractor
{
    /// <summary>
    /// This class is an extractor for the OS counter DD objects.
    /// </summary>
    public class OSCounterExtractor : EntityExtractorBase<IOs>
    {
        /// <summary>
        /// Counter.
        /// </summary>
        private IOsCounter osCounter;
        /// <summary>
        /// Gets the counter.
        /// </summary>
        public IOsCounter OsCounter => osCounter;

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="ddCounterId">ID of the DD OS Counter object.</param>
        public OSCounterExtractor(uint ddCounterId) :
            base(null, null, true)
        {
            DDID = ddCounterId;
        }

        /// <summary>
        /// Extracts the read DD information to the associated RTE configuration.
        /// </summary>
        /// <param name="rteConfig">RTE configuration wrapper entity.</param>
        /// <param name="osConfig">OS configuration wrapper entity.</param>
        public override void Extract(
            IRte rteConfig,
            IOs osConfig)
        {
            CheckDDHandle(DDID);
            var ddCounter = new DSCDDCounter(DDID);
            CheckDDHandle(ddCounter.Handle);

            // Add the counter, if it is not present
            osCounter = osConfig.OsCounter.GetContainerByName(ddCounter.Name); 
            if (osCounter == null)
            {
                osCounter = osConfig.OsCounter.AddNew(ddCounter.Name);
            }
            if (osCounter != null)
            {
                // Extract OS counter information
                osCounter.Description = GetDDProperty<string>(ddCounter.GetDescription);
                osCounter.OsCounterMaxAllowedValue =
                    GetDDProperty<uint>(ddCounter.GetMaxAllowedValue);
                osCounter.OsCounterMinCycle =
                    GetDDProperty<uint>(ddCounter.GetMinCycle);
                osCounter.OsCounterTicksPerBase =
                    GetDDProperty<uint>(ddCounter.GetTicksPerBase);
                var ddTickDurationPropertyInfo = osCounter.GetType().GetProperty("OsSecondsPerTick");
                if (ddTickDurationPropertyInfo != null)
                {
                    ddTickDurationPropertyInfo.SetValue(
                        osCounter,
                        GetDDProperty<double>(ddCounter.GetTickDuration),
                        null);
                }
                // Determine type of the counter
                bool isSystemTimer = GetDDProperty<bool>(ddCounter.GetSystemTimer);
                if (isSystemTimer)
                {
                    osCounter.OsCounterType = EnumOsCounterType.Hardware;
                }
                else
                {
                    osCounter.OsCounterType = EnumOsCounterType.Software;
                }
            }
            // Update the RTE configuration counter, if it is different
            if (rteConfig.RteOsInteraction.RteOsCounterRef != osCounter.ToString())
            {
                rteConfig.RteOsInteraction.RteOsCounterRef = osCounter.ToString();
            }
            if (rteConfig.RteOsInteraction.RteOsCounterSecondsPerTicks != 
                GetDDProperty<double>(ddCounter.GetTickDuration))
            {
                rteConfig.RteOsInteraction.RteOsCounterSecondsPerTicks =
                        GetDDProperty<double>(ddCounter.GetTickDuration);
            }
        }

        /// <summary>
        /// Extracts the read DD information of the list of given OS counter extractors to the associated RTE configuration.
        /// </summary>
        /// <param name="rteConfigurationWrapper">RTE configuration wrapper entity.</param>
        /// <param name="osConfigWrapper">OS configuration wrapper entity.</param>
        /// <param name="osCounterExtractors">List of OS counter extractors.</param>
        public static void Extract(
            IRte rteConfigurationWrapper, 
            IOs osConfigWrapper,
            List<OSCounterExtractor> osCounterExtractors)
        {
            // delete unreferenced entities
            var counterCandidatesForRemoval = new List<IOsCounter>();
            foreach (IOsCounter osCounter in osConfigWrapper.OsCounter)
            {
                string name = osCounter.GetName();
                if (!string.IsNullOrEmpty(name) && name.StartsWith("Rte_"))
                {
                    counterCandidatesForRemoval.Add(osCounter);
                }
            }

            var osCountersReferenced = new List<IOsCounter>();
            foreach (var osCounterExtractor in osCounterExtractors)
            {
                osCounterExtractor.Extract(rteConfigurationWrapper, osConfigWrapper);
                osCountersReferenced.Add(osCounterExtractor.OsCounter);
            }
            foreach (var osCounter in counterCandidatesForRemoval)
            {
                if (osCountersReferenced.Count == 0 || !osCountersReferenced.Contains(osCounter))
                {
                    osConfigWrapper.OsCounter.Remove(osCounter);
                }
            }
        }
    }
}
