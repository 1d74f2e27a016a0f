using torneTec.SystemDesk.Entities.EcuConfigurations;
using torneTec.SystemDesk.Entities.SoftwareSystems;
using torneTec.SystemDesk.Entities.SoftwareSystems.Implementation;

namespace torneTec.SystemDesk.Components.DDExtractor
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using dsdddotnetapi;

    using torneTec.SystemDesk.Core;
    using torneTec.SystemDesk.Entities.EntityFoundation.Collections;

    using File = System.IO.File;

    /// <summary>
    /// Fills an implementation entity with references to generated object files of a subsystem
    /// identified by DDID. It first sets the IDE working directory to the path of the process's
    /// current directory relative to the project root. It then adds a code descriptor named
    /// "GeneratedFiles" and walks the subsystem's modules and, for each module, the file entries in
    /// its module info. Every entry reporting the object file type becomes a code file URI relative
    /// to the current directory, with a "SystemDesk" tool where one may be set.
    /// </summary>
    public class GeneratedFilesExtractor : EntityExtractorBase<ImplementationEntityValue>
    {
        public ModuleConfiguration ModuleConfiguration { get; private set; }

        /// <summary>
        /// Non-interactive, with neither path nor key; DDID here is the subsystem handle, and the
        /// module configuration is kept in the read-only property.
        /// </summary>
        public GeneratedFilesExtractor(uint DDID, ModuleConfiguration rteOrSchMConfig) : base(null, null, false)
        {
            this.DDID = DDID;

            ModuleConfiguration = rteOrSchMConfig;
        }
        public override void Extract(IRte rteConfig, IOs osConfig)
        {
            var ddSubsystem = new DSCDDSubsystem(DDID);
            // The handle is checked before children are queried from the subsystem.
            CheckDDHandle(ddSubsystem.Handle);

            ushort errorCode = 0;

            // evaluate current directory of SD:
            string pStringCurrentDir = Directory.GetCurrentDirectory();

            // create relative uri
            Uri ehUriOfWorkspace = new Uri(pStringCurrentDir, UriKind.Absolute);
            Uri ehUriOfProjectRoot;
            // With an application type set, the root is EnvironmentManager.ProjectRoot plus "/";
            // the slash makes the root itself the base directory for MakeRelativeUri, so root
            // C:/proj/ and current directory C:/proj/build give "build".
            if (EnvironmentManager.ApplicationType != null) {
                ehUriOfProjectRoot = new Uri(EnvironmentManager.ProjectRoot + "/", UriKind.Absolute);
            } else {
                ehUriOfProjectRoot = new Uri(ehUriOfWorkspace.ToString());
            }

            // The IDE configuration is created on demand so that a working directory can always be
            // stored.
            if (Entity.IdeProjectConfigData == null)
            {
                Entity.IdeProjectConfigData = new Entities.SoftwareSystems.IdeConfiguration.IdeProjectConfig(Entity);
            }
            if (Entity.IdeProjectConfigData != null)
            {
                // make uri relative to cd dir
                Uri ehUri = ehUriOfProjectRoot.MakeRelativeUri(ehUriOfWorkspace);

                Entity.IdeProjectConfigData.WorkingDirectory = ehUri.OriginalString;
            }

            // get/create first code descriptor
            var CodeDescriptor = Entity.AddNewCodeDescriptor();
            CodeDescriptor.Name = "GeneratedFiles";
            CodeDescriptor.CodeType = CodeTypeEnum.GeneratedCode;

            // get all modules

            List<uint> ehModulesForSubsystem = ddSubsystem.GetChildrenByRegExp(".*", ObjectKindEnum.DSO_OK_MODULE_OBJECT, ref errorCode);

            // iterate over all modules
            foreach (uint ehModuleForSubsystem in ehModulesForSubsystem)
            {
                var ddModule = new DSCDDModule(ehModuleForSubsystem);
                DSCDDObject ddModuleInfo =  ddModule.GetModuleInfo(ref errorCode);

                // get all files
                List<uint> ehFilesForModule = ddModuleInfo.GetChildrenByRegExp(".*", ObjectKindEnum.DSO_OK_FILEINFO_OBJECT, ref errorCode);

                // iterate over all files
                foreach (uint ehFile in ehFilesForModule)
                {
                    DSCDDFileInfo ddFileInfo = new DSCDDFileInfo(ehFile);
                    // The type is preset to source, so only an entry whose query reports the
                    // object type passes the check below.
                    FileTypeEnum type = FileTypeEnum.DSC_FT_SOURCE;
                    errorCode = ddFileInfo.GetFileType(ref type);
                    if (FileTypeEnum.DSC_FT_OBJECT == type)
                    {
                        string ehResult = String.Empty;
                        errorCode = ddFileInfo.GetFileName(ref ehResult);

                        var sourceReference = CodeDescriptor.AddNewCodeFileURI();

                        // A tool named "SystemDesk" is set only when the reference allows a new
                        // tool.
                        if (sourceReference.CheckSetNewTool())
                        {
                            var tool = sourceReference.SetNewTool();
                            tool.Name = "SystemDesk";
                        }

                        // create relative uri
                        ehUriOfWorkspace = new Uri(pStringCurrentDir + "/", UriKind.Absolute);
                        // The trailing slash on the base means file names stay relative to the
                        // current directory: with current directory C:/proj/build and file name
                        // obj/x.o the result is obj/x.o, not build/obj/x.o; a rooted file name
                        // replaces the directory in Path.Combine.
                        Uri ehUri = new Uri(Path.Combine(pStringCurrentDir, ehResult), UriKind.Absolute);

                        // make uri relative to cd dir
                        ehUri = ehUriOfWorkspace.MakeRelativeUri(ehUri);
                    
                        sourceReference.URIdentifier = ehUri;
                    }
                }
            }
        }
    }
}
