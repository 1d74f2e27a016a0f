using System.Collections.Generic;
using dsdddotnetapi;
using torneTec.CmnEcuConfigBaseServices;
using torneTec.SystemDesk.Components.RteGenerationController.ExportedTypes;
using torneTec.SystemDesk.Components.RteView.RteViewEntities;

namespace torneTec.SystemDesk.Components.DDExtractor
{
    /// <summary>
    /// This class is an extractor of the OS event DD objects.
    /// </summary>
    public partial class OSEventExtractor : EntityExtractorBase<object>
    {
        /// <summary>
        /// Owner OS task.
        /// </summary>
        private IOsTask osTaskRef;
        /// <summary>
        /// OS event.
        /// </summary>
        private IOsEvent osEvent;
        /// <summary>
        /// Gets OS event.
        /// </summary>
        public IOsEvent OsEvent => osEvent;
        /// <summary>
        /// The reference to the OS task in which this event is configured.
        /// </summary>
        public IOsTask OsTaskRef => osTaskRef;

        /// <summary>
        /// Constructor for the OS event extractors related to RTE events.
        /// </summary>
        /// <param name="DDID">ID of the associated DD entity.</param>
        /// <param name="rteEvent">RTE event entity.</param>
        public OSEventExtractor(
            uint DDID, 
            RteViewEvent rteEvent) :
            base(null, rteEvent, true)
        {
            this.DDID = DDID;
        }
        /// <summary>
        /// Constructor for the OS event extractors related to wait points in RTE runnables.
        /// </summary>
        /// <param name="DDID">ID of the associated DD entity.</param>
        /// <param name="rteRunnable">RTE runnable entity that contains the referenced wait point.</param>
        public OSEventExtractor(
            uint DDID,
            RteRunnable rteRunnable) :
            base(null, rteRunnable, true)
        {
            this.DDID = DDID;
        }
        /// <summary>
        /// Constructor for the OS event extractors without an associated RTE entity.
        /// </summary>
        /// <param name="DDID">ID of the associated DD entity.</param>
        public OSEventExtractor(
            uint DDID)
            : base(null, null, true)
        {
            this.DDID = DDID;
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
            // The DD handle is opened from DDID on every call and checked before its name is used
            // to find or create the OS event.
            var ddEvent = new DSCDDEvent(DDID);
            CheckDDHandle(ddEvent.Handle);

            // Add the event, if it is not present
            osEvent = osConfig.OsEvent.GetContainerByName(ddEvent.Name);
            // The event is looked up by its DD name, so a second extractor with the same DD event
            // reuses one container instead of adding a duplicate.
            if (osEvent == null)
            {
                osEvent = osConfig.OsEvent.AddNew(ddEvent.Name);
            }
            // The description is overwritten on every run, whether the event was found or newly
            // added.
            osEvent.Description = GetDDProperty<string>(ddEvent.GetDescription);

            // Reference the event from the task in which it is configured
            ushort errorCode = 0;
            // ddTask is only dereferenced when errorCode is 0; any other code, or a task name with
            // no OS task container, leaves osTaskRef null, so the event is kept but linked to no
            // task.
            var ddTask = ddEvent.GetTaskRefTarget(ref errorCode);
            osTaskRef = errorCode == 0 ? osConfig.OsTask.GetContainerByName(ddTask.Name) : null;
            // References are stored as the event's ToString() string; the Contains check keeps one
            // entry per event when several extractors hit the same task.
            if (osTaskRef != null && !osTaskRef.OsTaskEventRef.Contains(osEvent.ToString()))
            {
                osTaskRef.OsTaskEventRef.Add(osEvent.ToString());
            }
        }
        /// <summary>
        /// Returns an indication whether the given event model has a referenced wait point in it.
        /// </summary>
        /// <param name="rteViewEvent">Event model.</param>
        /// <returns>True, if the event has a wait point.</returns>
        private bool IsWaitPointEvent(RteViewEvent rteViewEvent)
        {
            // True only for the three event kinds that carry a WaitPoint, and only when it is set;
            // any other type, or null, gives false.
            bool isWaitPointEvent = false;
            var dataReceivedEvent = rteViewEvent as RteDataReceivedEvent;
            var serverCallReturnsEvent = rteViewEvent as RteAsynchronousServerCallReturnsEvent;
            var dataSendCompletedEvent = rteViewEvent as RteDataSendCompletedEvent;
            isWaitPointEvent |= dataReceivedEvent != null && dataReceivedEvent.WaitPoint != null;
            isWaitPointEvent |= serverCallReturnsEvent != null && serverCallReturnsEvent.WaitPoint != null;
            isWaitPointEvent |= dataSendCompletedEvent != null && dataSendCompletedEvent.WaitPoint != null;

            return isWaitPointEvent;
        }
        /// <summary>
        /// Extracts the read DD information of the given list of OS event extractors to the associated RTE configuration.
        /// </summary>
        /// <param name="rteConfigurationWrapper">RTE configuration wrapper entity.</param>
        /// <param name="osConfigWrapper">OS configuration wrapper entity.</param>
        /// <param name="osEventExtractors">List of OS event extractors.</param>
        public static void Extract(
            IRte rteConfigurationWrapper,
            IOs osConfigWrapper,
            List<OSEventExtractor> osEventExtractors)
        {
            // delete unreferenced entities
            var eventCandidatesForRemoval = new List<IOsEvent>();
            // Only events named with the "Rte_" prefix can be removed, and the list is taken
            // before any extractor runs; events with other names are never deleted here.
            foreach (IOsEvent osEvent in osConfigWrapper.OsEvent)
            {
                string name = osEvent.GetName();
                if (!string.IsNullOrEmpty(name) && name.StartsWith("Rte_"))
                {
                    eventCandidatesForRemoval.Add(osEvent);
                }
            }

            // taskEventMap records, per task, the events this pass linked to it; the pruning loop
            // below drops Rte_ references missing from it.
            var osEventsReferenced = new List<IOsEvent>();
            var taskEventMap = new Dictionary<IOsTask, List<IOsEvent>>();

            foreach (var osEventExtractor in osEventExtractors)
            {
                // OsEvent and OsTaskRef are only set inside Extract, so it has to run before they
                // are read.
                osEventExtractor.Extract(rteConfigurationWrapper, osConfigWrapper);
                if (osEventExtractor.OsEvent != null && !osEventsReferenced.Contains(osEventExtractor.OsEvent))
                {
                    osEventsReferenced.Add(osEventExtractor.OsEvent);
                }
                if (osEventExtractor.OsTaskRef != null && osEventExtractor.OsEvent != null)
                {
                    if (!taskEventMap.ContainsKey(osEventExtractor.OsTaskRef))
                    {
                        taskEventMap.Add(osEventExtractor.OsTaskRef, new List<IOsEvent>());
                    }
                    if (!taskEventMap[osEventExtractor.OsTaskRef].Contains(osEventExtractor.OsEvent))
                    {
                        taskEventMap[osEventExtractor.OsTaskRef].Add(osEventExtractor.OsEvent);
                    }
                }
            }

            // delete unreferenced entities
            foreach (var osEvent in eventCandidatesForRemoval)
            {
                // Task references to the event are removed before the event itself, so no task
                // keeps a reference string to a deleted container.
                if (osEventsReferenced.Count == 0 || !osEventsReferenced.Contains(osEvent))
                {
                    // first search for references (very time consuming algorithm)
                    foreach (var osTask in osConfigWrapper.OsTask)
                    {
                        // Matches are gathered first and removed afterwards because OsTaskEventRef
                        // is being enumerated.
                        var foundReferences = new List<string>();
                        foreach (string reference in osTask.OsTaskEventRef)
                        {
                            var eventTarget = osConfigWrapper.GetReferenceTarget(reference) as IOsEvent;
                            if (eventTarget != null && eventTarget == osEvent)
                            {
                                foundReferences.Add(reference);
                            }
                        }
                        // then remove the references
                        foreach (string reference in foundReferences)
                        {
                            osTask.OsTaskEventRef.Remove(reference);
                        }
                    }
                    
                    osConfigWrapper.OsEvent.Remove(osEvent);
                }
            }

            // also check events without tasks
            foreach (var osTask in osConfigWrapper.OsTask)
            {
                // The references are copied to an array so entries can be removed from
                // OsTaskEventRef inside the loop.
                var referencesArr = new string[osTask.OsTaskEventRef.Count];
                osTask.OsTaskEventRef.CopyTo(referencesArr, 0);

                foreach (var reference in referencesArr)
                {
                    var osEvent = osConfigWrapper.GetReferenceTarget(reference) as IOsEvent;
                    if (osEvent == null)
                    {
                        // A reference that no longer resolves to an event is dropped regardless of
                        // its name.
                        osTask.OsTaskEventRef.Remove(reference);
                    }
                    else if (osEvent.GetName().StartsWith("Rte_"))
                    {
                        // An Rte_ reference stays only if this pass mapped that event to this
                        // task; references to events with other names are left untouched.
                        if (!taskEventMap.ContainsKey(osTask) || !taskEventMap[osTask].Contains(osEvent))
                        {
                            osTask.OsTaskEventRef.Remove(reference);
                        }
                    }
                }
            }
        }
    }
}
