/*
 * Creates the OS alarms behind RTE events from DD alarm objects and removes RTE alarms that are no
 * longer produced. Each instance opens one DD alarm by DDID in Extract and looks for an OS alarm
 * of the same name, which it leaves as is if found. Otherwise it adds a new alarm and fills its
 * description, counter reference, autostart data with application modes, and its action. The found
 * or added alarm is kept in osAlarm and exposed as OsAlarm. The static Extract runs a list of
 * instances, then deletes each existing alarm whose name starts with "Rte_" that none of them
 * returned.
 */
namespace torneTec.SystemDesk.Components.DDExtractor
{
    using System.Collections.Generic;

    using dsdddotnetapi;

    using torneTec.CmnEcuConfigBaseServices;

    using torneTec.SystemDesk.Components.RteView.RteViewEntities;

    /// <summary>
    /// Specialized extractor class for extracting OS Alarm values in RTE Module configuration
    /// </summary>
    public class OSAlarmExtractor : EntityExtractorBase<object>
    {
        /// <summary>
        /// The wrapper for the OSAlarm Entity
        /// </summary>
        private IOsAlarm osAlarm;

        /// <summary>
        /// Null until Extract has run; afterwards it holds the alarm found or added for this DD
        /// alarm, which the static Extract uses to decide which alarms to keep.
        /// </summary>
        public IOsAlarm OsAlarm
        {
            get
            {
                return this.osAlarm;
            }
        }

        /// <summary>
        /// The DD alarm id is stored as DDID, and the RTE event goes to the base class.
        /// </summary>
        public OSAlarmExtractor(uint DDID, RteViewEvent rteEvent)
            : base(null, rteEvent, true)
        {
            this.DDID = DDID;
        }

        public override void Extract(
            IRte rteConfig,
            IOs osConfig)
        {
            // Opens the DD alarm and passes its handle to CheckDDHandle before any property is
            // read.
            DSCDDAlarm ddAlarm = new DSCDDAlarm(this.DDID);
            CheckDDHandle(ddAlarm.Handle);

            // Creating OS Alarm
            this.osAlarm = osConfig.OsAlarm.GetContainerByName(ddAlarm.Name);
            // Only a newly added alarm is filled in; an alarm already present under this name
            // keeps all its settings, though it is still recorded in osAlarm.
            if (this.osAlarm == null)
            {
                this.osAlarm = osConfig.OsAlarm.AddNew(ddAlarm.Name);
                this.osAlarm.Description = GetDDProperty<string>(ddAlarm.GetDescription);

                IOsCounter refOsCounter = null;
                ushort err  = 0;
                // The counter reference is set only when the DD reference resolves with err 0 and
                // a counter of that name exists in the OS configuration; otherwise it stays unset.
                DSCDDCounter ddCounter = ddAlarm.GetCounterRefTarget(ref err);
                if (err == 0)
                {
                    refOsCounter = osConfig.OsCounter.GetContainerByName(ddCounter.Name);
                    if (refOsCounter != null)
                    {
                        if (this.osAlarm.OsAlarmCounterRef != refOsCounter.ToString())
                        {
                            this.osAlarm.OsAlarmCounterRef
                                = refOsCounter.ToString();
                        }
                    }
                }

                // Autostart
                err = 0;
                // err is reset first because it still holds the result of the counter lookup. The
                // autostart entry is added under the DD autostart object's name, with alarm time
                // and cycle read from the alarm.
                DSCDDObject ddAutostart = ddAlarm.GetAutoStart(ref err);
                if (err == 0 && ddAutostart != null)
                {
                    IOsAlarmAutostart osAutostart
                        = this.osAlarm.OsAlarmAutostart.AddNew(ddAutostart.Name);

                    osAutostart.OsAlarmAlarmTime
                        = GetDDProperty<uint>(ddAlarm.GetAutoStartStart);

                    osAutostart.OsAlarmCycleTime
                                = GetDDProperty<uint>(ddAlarm.GetAutoStartCycle);

                    // Each index of the ApplicationModeRef property on the autostart object
                    // addresses one application mode reference of the alarm; references that do
                    // not resolve with err 0 are skipped.
                    int[] indices = ddAutostart.GetIndicesOfAutoRenameProperty("ApplicationModeRef");
                    foreach (int index in indices)
                    {
                        err = 0;
                        DSCDDApplicationMode ddAppMode
                            = ddAlarm.GetApplicationModeRefTarget(index, ref err);

                        if (err == 0 && ddAppMode != null)
                        {
                            // The OsAppMode member of the OS configuration is reached by
                            // reflection. This copes with it being absent, being a collection with
                            // GetContainerByName and AddNew, or being a single ContainerBase.
                            var p = osConfig.GetType().GetProperty("OsAppMode");
                            object osAppMode = null;
                            if (p != null)
                            {
                                var container = p.GetValue(osConfig, null);
                                if (container != null)
                                {
                                    var getterMethod = container.GetType().GetMethod("GetContainerByName");
                                    if (getterMethod != null)
                                    {
                                        // An application mode missing from the OS configuration is
                                        // added under the DD name and given the DD description.
                                        osAppMode = getterMethod.Invoke(container, new object[] { ddAppMode.Name });

                                        if (osAppMode == null)
                                        {
                                            var adderMethod = container.GetType().GetMethod("AddNew");
                                            if (adderMethod != null)
                                            {
                                                osAppMode = adderMethod.Invoke(container, new object[] { ddAppMode.Name });
                                                p = osAppMode.GetType().GetProperty("Description");
                                                if (p != null)
                                                {
                                                    p.SetValue(osAppMode, GetDDProperty<string>(ddAppMode.GetDescription), null);
                                                }
                                            }
                                        }
                                    }
                                    else if (container is ContainerBase)
                                    {
                                        osAppMode = container; // The OS alarm app prop references to the OS in which the OS alarm is defined and not to the root. Ie OsAppMode instead of Os/OsAppMode.
                                    }
                                }

                                if (osAppMode != null)
                                {
                                    // OsAlarmAppModeRef is also read by reflection. A list gets
                                    // the mode's string form appended, and a non-null string is
                                    // replaced; a null value or any other type leaves the
                                    // reference unset.
                                    p = osAutostart.GetType().GetProperty("OsAlarmAppModeRef");

                                    if (p != null)
                                    {
                                        var link = p.GetValue(osAutostart, null);
                                        var ilist = link as System.Collections.IList;
                                        var str = link as System.String;

                                        if (ilist != null)
                                        {
                                            ilist.Add(osAppMode.ToString());
                                        }
                                        else if (str != null)
                                        {
                                            p.SetValue(osAutostart, osAppMode.ToString(), null);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Handling the alarm actions
                DSCDDAction ddAction = GetAction(ddAlarm);
                // Only the first child of kind Action is used, and an alarm without one gets no
                // action.
                if (ddAction != null)
                {
                    ActionKindEnum actionKind = GetDDProperty<ActionKindEnum>(ddAction.GetActionKind);

                    switch (actionKind)
                    {
                        case ActionKindEnum.OSAK_KIND_ACTIVATE_TASK:
                            {
                                // Activate-task actions reuse the first existing ActivateTask
                                // entry or add one named after the enum value. The task reference
                                // is set only when both the DD task and an OS task of that name
                                // are found.
                                this.osAlarm.OsAlarmAction.ChoiceOsAlarmAction
                                    = EnumOsAlarmAction.OsAlarmActivateTask;

                                IOsAlarmActivateTask osAlarmActTask = null;
                                if (this.osAlarm.OsAlarmAction.OsAlarmActivateTask.Count > 0)
                                {
                                    osAlarmActTask = this.osAlarm.OsAlarmAction.OsAlarmActivateTask[0];
                                }
                                else
                                {
                                    osAlarmActTask = this.osAlarm.OsAlarmAction.OsAlarmActivateTask.AddNew(
                                        EnumOsAlarmAction.OsAlarmActivateTask.ToString());
                                }

                                err = 0;
                                DSCDDTask ddTask = ddAction.GetTaskRefTarget(ref err);
                                // Returning here and breaking below both end Extract, since the
                                // switch is its last statement; in both cases the entry stays
                                // without a new task reference.
                                if (err != 0 || ddTask == null)
                                {
                                    return;
                                }

                                IOsTask refOSTask
                                    = osConfig.OsTask.GetContainerByName(ddTask.Name);
                                if (refOSTask == null)
                                {
                                    break;
                                }

                                osAlarmActTask.OsAlarmActivateTaskRef = refOSTask.ToString();
                                return;
                            }

                        case ActionKindEnum.OSAK_KIND_CALLBACK:
                            {
                                this.osAlarm.OsAlarmAction.ChoiceOsAlarmAction
                                    = EnumOsAlarmAction.OsAlarmCallback;
                                // Unlike the other actions, the callback case always adds a new
                                // callback entry rather than reusing the first one.
                                IOsAlarmCallback osAlarmCallback
                                    = this.osAlarm.OsAlarmAction.OsAlarmCallback.AddNew(
                                        EnumOsAlarmAction.OsAlarmCallback.ToString());

                                err = 0;
                                string ddCallback = GetDDProperty<string>(ddAction.GetCallbackName);
                                // A null or empty callback name leaves the new callback entry
                                // without a name.
                                if (err != 0 || string.IsNullOrEmpty(ddCallback))
                                {
                                    return;
                                }

                                osAlarmCallback.OsAlarmCallbackName = ddCallback;
                                return;
                            }

                        case ActionKindEnum.OSAK_KIND_SET_EVENT:
                            {
                                this.osAlarm.OsAlarmAction.ChoiceOsAlarmAction
                                   = EnumOsAlarmAction.OsAlarmSetEvent;

                                IOsAlarmSetEvent osAlarmSetEvent = null;
                                // The set-event entry is reused or added the same way as for
                                // activate-task.
                                if (this.osAlarm.OsAlarmAction.OsAlarmSetEvent != null
                                    && this.osAlarm.OsAlarmAction.OsAlarmSetEvent.Count > 0)
                                {
                                    osAlarmSetEvent = this.osAlarm.OsAlarmAction.OsAlarmSetEvent[0];
                                }
                                else
                                {
                                    osAlarmSetEvent =
                                        this.osAlarm.OsAlarmAction.OsAlarmSetEvent.AddNew(
                                        EnumOsAlarmAction.OsAlarmSetEvent.ToString());
                                }

                                err = 0;
                                DSCDDTask ddTask = ddAction.GetTaskRefTarget(ref err);
                                // If the DD task does not resolve, the task reference keeps its
                                // earlier value; if it resolves but no OS task of that name
                                // exists, the reference is cleared to null.
                                if (err == 0 && ddTask != null)
                                {
                                    IOsTask refOSTask =
                                        osConfig.OsTask.GetContainerByName(ddTask.Name);

                                    if (refOSTask != null)
                                    {
                                        if (osAlarmSetEvent.OsAlarmSetEventTaskRef
                                            != refOSTask.ToString())
                                        {
                                            osAlarmSetEvent.OsAlarmSetEventTaskRef
                                                = refOSTask.ToString();
                                        }
                                    }
                                    else
                                    {
                                        osAlarmSetEvent.OsAlarmSetEventTaskRef = null;
                                    }
                                }

                                err = 0;
                                DSCDDEvent ddEvent = ddAction.GetEventRefTarget(ref err);
                                // The event reference follows the same rule: an unresolved DD
                                // event leaves it as it was, and an unknown OS event clears it.
                                if (err == 0 && ddEvent != null)
                                {
                                    IOsEvent refOsEvent =
                                        osConfig.OsEvent.GetContainerByName(ddEvent.Name);

                                    if (refOsEvent != null)
                                    {
                                        if (osAlarmSetEvent.OsAlarmSetEventRef
                                            != refOsEvent.ToString())
                                        {
                                            osAlarmSetEvent.OsAlarmSetEventRef
                                                = refOsEvent.ToString();
                                        }
                                    }
                                    else
                                    {
                                        osAlarmSetEvent.OsAlarmSetEventRef = null;
                                    }
                                }

                                break;
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Walks the alarm's children from FirstChild through NextSibling and wraps the first one
        /// of kind OSYClass_Action in a DSCDDAction, or returns null when there is none.
        /// </summary>
        private static DSCDDAction GetAction(DSCDDAlarm ddAlarm)
        {
            DSCDDObject child = ddAlarm.FirstChild;
            while (child != null && child.ObjectKind != ObjectKindEnum.OSYClass_Action)
            {
                child = child.NextSibling;
            }

            if (child != null)
            {
                return new DSCDDAction(child.Handle);
            }

            return null;
        }

        /// <summary>
        /// Brings the RTE alarms of the OS configuration in line with the given extractors; each
        /// extractor's own Extract runs before its OsAlarm is read.
        /// </summary>
        public static void Extract(
            IRte rteConfigurationWrapper,
            IOs osConfigWrapper,
            List<OSAlarmExtractor> osAlarmExtractors)
        {

            // Existing alarms are collected before any extraction, so alarms added during this run
            // are never candidates for removal. Only names starting with Rte_ are collected, so
            // other alarms are never touched.
            List<IOsAlarm> existingAlarms = new List<IOsAlarm>();

            foreach (IOsAlarm osAlarm in osConfigWrapper.OsAlarm)
            {
                string name = osAlarm.GetName();
                if (!string.IsNullOrEmpty(name) && name.StartsWith("Rte_"))
                {
                    existingAlarms.Add(osAlarm);
                }
            }

            List<IOsAlarm> itemsAdded = new List<IOsAlarm>();

            foreach (OSAlarmExtractor osAlarmExtractor in osAlarmExtractors)
            {
                // Each extractor either adds its alarm or finds an existing one, and both count as
                // produced; when several extractors yield the same alarm, it is recorded once.
                osAlarmExtractor.Extract(rteConfigurationWrapper, osConfigWrapper);

                if (osAlarmExtractor.OsAlarm != null)
                {
                    if (!itemsAdded.Contains(osAlarmExtractor.OsAlarm))
                    {
                        itemsAdded.Add(osAlarmExtractor.OsAlarm);
                    }
                }
            }

            // Example: existing alarms are Rte_A, Rte_B and UserAlarm, and the extractors yield
            // Rte_A and a new Rte_C. Rte_B is removed, Rte_A stays, and UserAlarm is never
            // checked. With an empty extractor list every Rte_ alarm is removed. Contains compares
            // with the alarm type's Equals, so a found alarm is kept only if it compares equal to
            // the one enumerated here.
            foreach (IOsAlarm osAlarm in existingAlarms)
            {
                if (itemsAdded.Count == 0 ||
                    !itemsAdded.Contains(osAlarm))
                {
                    osConfigWrapper.OsAlarm.Remove(osAlarm);
                }
            }
        }
    }
}
