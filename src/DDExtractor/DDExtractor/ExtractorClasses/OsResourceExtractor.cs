/*
 * Mirrors OS resource objects from the DD into the OS configuration and keeps each task's resource
 * references in step with them. The instance Extract finds or creates the named resource, copies
 * its description and kind (following linked resources and collecting each one), then scans every
 * task of the owning DD RTOS for protection mechanisms that point to a resource of the same name.
 * The static Extract runs all extractors, builds the set of referenced resources and a
 * task-to-resources map, then deletes "Rte_"-prefixed resources that no extractor produced and
 * prunes and adds task references. OsResources and OsTaskRefs are only meaningful after the
 * instance Extract has run.
 */
using System.Collections.Generic;
using dsdddotnetapi;
using torneTec.CmnEcuConfigBaseServices;
using torneTec.SystemDesk.Components.RteGenerationController.ExportedTypes;

namespace torneTec.SystemDesk.Components.DDExtractor
{
    /// <summary>
    /// This class is an extractor of the OS resource DD objects.
    /// </summary>
    public class OSResourceExtractor : EntityExtractorBase<object>
    {
        /// <summary>
        /// Array of referenced tasks that use this resource.
        /// </summary>
        private List<IOsTask> osTaskRefs;
        /// <summary>
        /// Array of resources.
        /// </summary>
        private List<IOsResource> osResources;
        /// <summary>
        /// Gets resources.
        /// </summary>
        public IOsResource[] OsResources => osResources.ToArray();
        /// <summary>
        /// Gets referenced tasks.
        /// </summary>
        private IOsTask[] OsTaskRefs => osTaskRefs.ToArray();
        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="ddResourceID">ID of the DD OS Resource object.</param>
        public OSResourceExtractor(uint ddResourceID) :
            base(null, null, true)
        {
            DDID = ddResourceID;
            // Both lists are created here so that OsResources and OsTaskRefs can call ToArray
            // before any extraction has run.
            osResources = new List<IOsResource>();
            osTaskRefs = new List<IOsTask>();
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
            // CheckDDHandle is applied to the resource handle before any of its properties are
            // read.
            var ddObject = new DSCDDResource(DDID);
            CheckDDHandle(ddObject.Handle);
            // Lookup by the DD name makes repeated runs reuse the existing container instead of
            // adding a duplicate.
            IOsResource osResource = osConfig.OsResource.GetContainerByName(ddObject.Name);
            if (osResource == null)
            {
                osResource = osConfig.OsResource.AddNew(ddObject.Name);
            }
            // The primary resource is added before UpdateOsResource runs, so it comes first; for a
            // resource A linked to B the list ends as [A, B].
            osResources.Add(osResource);
            UpdateOsResource(osConfig, osResource, ddObject);

            // find the tasks in the DD that use this resource
            var rtos = new DSCDDRTOS(ddObject.Parent.Parent.Handle);
            ushort errorCode = 0;
            var tasks = rtos.GetTasks(ref errorCode);
            // The loop ends at the first index whose child is null.
            for (int idx = 0; tasks.GetChildbyIdx(idx) != null; ++idx)
            {
                var task = new DSCDDTask(tasks.GetChildbyIdx(idx).Handle);
                if (task != null)
                {
                    var protMechs = task.GetProtectionMechanisms(ref errorCode);
                    for (int idx2 = 0; idx2 < protMechs.NumOfProperties; ++idx2)
                    {
                        string propertyName = string.Empty;
                        // GetPropertyName returns the error code directly, and any protection
                        // mechanism whose name cannot be read is skipped.
                        errorCode = protMechs.GetPropertyName(ref propertyName, idx2);
                        if (errorCode == 0)
                        {
                            var protMech = task.GetProtectionMechanismRefTarget(propertyName, ref errorCode);
                            // The resource target is read only if the mechanism lookup succeeded;
                            // otherwise the result is null and the match below fails.
                            var protMechResource = errorCode == 0 ? protMech.GetResourceRefTarget(ref errorCode) : null;
                            // A match is decided by resource name, not handle, and also needs a
                            // valid handle.
                            if (protMechResource != null && 
                                protMechResource.Handle != DdCDDConstants._NOT_A_DDHANDLE &&
                                protMechResource.Name == ddObject.Name)
                            {
                                // The DD task is mapped to the OS task by name; tasks missing from
                                // the OS configuration are ignored, and each task is recorded
                                // once.
                                IOsTask osTaskRef = osConfig.OsTask.GetContainerByName(task.Name);
                                if (osTaskRef != null && !osTaskRefs.Contains(osTaskRef))
                                {
                                    osTaskRefs.Add(osTaskRef);
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Extracts the DD information related to an OS resource and possible linked OS resources into the given OS configuration.
        /// </summary>
        /// <param name="osConfig">OS configuration wrapper entity.</param>
        /// <param name="osResource">OS resource to be manipulated.</param>
        /// <param name="ddResource">DD resource to be read.</param>
        /// <returns>OS resource with configured values.</returns>
        private IOsResource UpdateOsResource(
            IOs osConfig,
            IOsResource osResource,
            DSCDDResource ddResource)
        {
            string ddDescription = GetDDProperty<string>(ddResource.GetDescription);
            // Properties are written only when they differ, here and in the kind cases below.
            if (ddDescription != osResource.Description)
            {
                osResource.Description = ddDescription;
            }
            ResourceKindEnum ddResourceKind = GetDDProperty<ResourceKindEnum>(ddResource.GetKind);
            // DD kinds other than the three handled leave OsResourceProperty unchanged.
            switch (ddResourceKind)
            {
                case ResourceKindEnum.OS_RESOURCE_MUTEX:
                    if (osResource.OsResourceProperty != EnumOsResourceProperty.STANDARD)
                    {
                        osResource.OsResourceProperty = EnumOsResourceProperty.STANDARD;
                    }
                    break;
                case ResourceKindEnum.OS_RESOURCE_RESOURCE:
                    if (osResource.OsResourceProperty != EnumOsResourceProperty.LINKED)
                    {
                        osResource.OsResourceProperty = EnumOsResourceProperty.LINKED;
                    }
                    ushort errorCode = 0;
                    var resourceRefTarget = ddResource.GetLinkedResourceRefTarget(ref errorCode);
                    // If the linked target cannot be read, the resource stays LINKED but gets no
                    // linked reference.
                    if (errorCode != 0)
                    {
                        break;
                    }
                    var osResourceRefTarget = osConfig.OsResource.GetContainerByName(resourceRefTarget.Name);
                    // Only a newly created target is filled by recursion, so a chain A to B to C
                    // with none present creates and configures B, then C; an already existing
                    // target keeps its current values.
                    if (osResourceRefTarget == null)
                    {
                        osResourceRefTarget = osConfig.OsResource.AddNew(resourceRefTarget.Name);
                        osResourceRefTarget = UpdateOsResource(osConfig, osResourceRefTarget, resourceRefTarget);
                    }
                    // The target is collected whether it was found or created, so it counts as
                    // referenced in the static pass.
                    osResources.Add(osResourceRefTarget);
                    osResource.OsResourceLinkedResourceRef = osResourceRefTarget.ToString();
                    break;
                case ResourceKindEnum.OS_RESOURCE_SPINLOCK:
                    if (osResource.OsResourceProperty != EnumOsResourceProperty.SPINLOCK)
                    {
                        osResource.OsResourceProperty = EnumOsResourceProperty.SPINLOCK;
                    }
                    break;
            }
            return osResource;
        }
        /// <summary>
        /// Extracts the read DD information to the associated RTE configuration.
        /// </summary>
        /// <param name="rteConfigurationWrapper">RTE configuration wrapper entity.</param>
        /// <param name="osConfigWrapper">OS configuration wrapper entity.</param>
        /// <param name="osResourceExtractors">Extractors of OS resources.</param>
        public static void Extract(
            IRte rteConfigurationWrapper,
            IOs osConfigWrapper,
            List<OSResourceExtractor> osResourceExtractors) 
        {
            // delete unreferenced entities
            var resourceCandidatesForRemoval = new List<IOsResource>();
            // Only resources whose names start with "Rte_" can be removed; all others are left
            // alone.
            foreach (var osResource in osConfigWrapper.OsResource)
            {
                string name = osResource.GetName();
                if (!string.IsNullOrEmpty(name) && name.StartsWith("Rte_"))
                {
                    resourceCandidatesForRemoval.Add(osResource);
                }
            }

            var resourcesReferenced = new List<IOsResource>();
            var taskResourceMap = new Dictionary<IOsTask, List<IOsResource>>();

            foreach (var osResourceExtractor in osResourceExtractors)
            {
                osResourceExtractor.Extract(rteConfigurationWrapper, osConfigWrapper);
                // Each access to OsResources builds a new array from the list.
                if (osResourceExtractor.OsResources != null && osResourceExtractor.OsResources.Length > 0)
                {
                    foreach (var osResource in osResourceExtractor.OsResources)
                    {
                        if (!resourcesReferenced.Contains(osResource))
                        {
                            resourcesReferenced.Add(osResource);
                        }
                    }
                }
                if (osResourceExtractor.OsTaskRefs != null && osResourceExtractor.OsTaskRefs.Length > 0)
                {
                    foreach (var osTaskRef in osResourceExtractor.OsTaskRefs)
                    {
                        if (osTaskRef != null)
                        {
                            if (!taskResourceMap.ContainsKey(osTaskRef))
                            {
                                taskResourceMap.Add(osTaskRef, new List<IOsResource>());
                            }
                            // Every task found by an extractor is mapped to all of that
                            // extractor's resources, including linked ones.
                            foreach (var resource in osResourceExtractor.OsResources)
                            {
                                if (!taskResourceMap[osTaskRef].Contains(resource))
                                {
                                    taskResourceMap[osTaskRef].Add(resource);
                                }
                            }
                        }
                    }
                }
            }

            // delete unreferenced entities
            foreach (var osResource in resourceCandidatesForRemoval)
            {
                // A candidate is deleted only if no extractor produced it in this run.
                if (resourcesReferenced.Count == 0 || !resourcesReferenced.Contains(osResource))
                {
                    // first search for references (very time consuming algorithm)
                    foreach (var osTask in osConfigWrapper.OsTask)
                    {
                        // References are collected first and removed afterwards because
                        // OsTaskResourceRef is being enumerated.
                        var foundReferences = new List<string>();
                        foreach (string reference in osTask.OsTaskResourceRef)
                        {
                            var resourceTarget = osConfigWrapper.GetReferenceTarget(reference) as IOsResource;
                            if (resourceTarget != null && resourceTarget == osResource)
                            {
                                foundReferences.Add(reference);
                            }
                        }
                        // then remove the references
                        foreach (string reference in foundReferences)
                        {
                            osTask.OsTaskResourceRef.Remove(reference);
                        }
                    }
                    // The resource is removed only after every task reference to it has been
                    // dropped.
                    osConfigWrapper.OsResource.Remove(osResource);
                }
            }

            // also check resources without tasks
            foreach (var osTask in osConfigWrapper.OsTask)
            {
                if (osTask.OsTaskResourceRef.Count > 0)
                {
                    // The references are copied to an array so entries can be removed from
                    // OsTaskResourceRef inside the loop.
                    var referencesArr = new string[osTask.OsTaskResourceRef.Count];
                    osTask.OsTaskResourceRef.CopyTo(referencesArr, 0);

                    foreach (var reference in referencesArr)
                    {
                        var osResource = osConfigWrapper.GetReferenceTarget(reference) as IOsResource;
                        // A reference that no longer resolves to a resource is removed whatever
                        // its name.
                        if (osResource == null)
                        {
                            osTask.OsTaskResourceRef.Remove(reference);
                        }
                        else if (osResource.GetName().StartsWith("Rte_"))
                        {
                            // An "Rte_" reference stays only if this task was mapped to that
                            // resource in this run; other references are kept.
                            if (!taskResourceMap.ContainsKey(osTask) || !taskResourceMap[osTask].Contains(osResource))
                            {
                                osTask.OsTaskResourceRef.Remove(reference);
                            }
                        }
                    }
                }
            }

            // finally, update osTask and osResourceLink relationships
            foreach (var osTask in taskResourceMap.Keys)
            {
                foreach (var osResource in taskResourceMap[osTask])
                {
                    // References are stored as the resource's string form, so the check and the
                    // addition both use ToString.
                    if (!osTask.OsTaskResourceRef.Contains(osResource.ToString()))
                    {
                        osTask.OsTaskResourceRef.Add(osResource.ToString());
                    }
                }
            }
        }
    }
}
