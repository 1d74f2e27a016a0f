/*
 * Converts DD variables, identified by handle, into a VariableDescription: their types, scalings
 * with units and display formats, measurement and characteristic variables, and a block-group tree
 * that references those variables. The static Extract drives the work in a fixed order: it
 * collects distinct handles, builds Typedefs and scalings into dictionaries keyed by DD handle,
 * then builds variables that look those dictionaries up, and finally walks the DD group tree and
 * attaches references to the variables that were created. Every created object is validated first
 * and added to varDesc only when ShowValidationResults accepts the result. Later stages find
 * earlier results only through these handle-keyed dictionaries. An object that fails validation
 * therefore simply leaves later stages without that type, scaling or variable.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using dsdddotnetapi;
using torneTec.Common.BasicVarDesc;
using torneTec.Common.DataTypes;
using Typedef = torneTec.Common.BasicVarDesc.Typedef;
using DSCDDVariable = dsdddotnetapi.DSCDDVariable;
using DSCDDObject = dsdddotnetapi.DSCDDObject;
using DSCDDScaling = dsdddotnetapi.DSCDDScaling;
using DSCDDTypedef = dsdddotnetapi.DSCDDTypedef;
using torneTec.SystemDesk.Components.RteGenerationController;
using torneTec.SystemDesk.Components.TLView;
using torneTec.SystemDesk.Components.RteView;
using torneTec.SystemDesk.Components.VariableDescriptionServices;

namespace torneTec.SystemDesk.Components.DDExtractor
{
    public partial class GeneratedVariableExtractor : EntityExtractorBase<object>
    {
        /// <summary>
        /// Keeps only the DD handle; the base class gets null, null and false, so each instance is
        /// just a carrier of DDID for the static Extract.
        /// </summary>
        public GeneratedVariableExtractor(uint DDID) : base(null, null, false)
        {
            this.DDID = DDID;
        }

        /// <summary>
        /// Opens the DD variable for this instance's DDID and passes its handle to CheckDDHandle
        /// before reading the optional SourceEntity property.
        /// </summary>
        public override void Extract(RteGenerationController.ExportedTypes.IRte rteConfig, IOs osConfig)
        {
            DSCDDVariable ddVariable = new DSCDDVariable(DDID);

            CheckDDHandle(ddVariable.Handle);

            string variableInfoText = string.Empty;
            if (ddVariable.HasProperty("SourceEntity"))
            {
                variableInfoText = "<variable>";
                variableInfoText += "<name>" + ddVariable.Name + "</name>";
                string sourceEntity = "";
                ddVariable.ReadStringFromDDK("SourceEntity", ref sourceEntity, 0);
                variableInfoText += sourceEntity;
                variableInfoText += "</variable>";
            }

        }

        /// <summary>
        /// Order matters here: types and scalings must exist before variables, because
        /// CreateVDVariables resolves them through typeDictionary and scalingsDictionary. Variables
        /// must exist before groups, because CreateVDChildGroups attaches only references whose
        /// handle is in variableDictionary.
        /// </summary>
        public static void Extract(List<GeneratedVariableExtractor> variableExtractors, VariableDescription varDesc, Dictionary<string, XmlDocument> symbolTypeDescription)
        {
            // -----------------------------------------------------------------------------------------------
            // remove duplicates
            // -----------------------------------------------------------------------------------------------
            List<uint> distinctVariablesHandles = new List<uint>();
            // Several extractors may carry the same DDID; each handle is kept once, in first-seen
            // order, so no DD variable is converted twice.
            foreach (GeneratedVariableExtractor extr in variableExtractors)
            {
                if (!distinctVariablesHandles.Contains(extr.DDID))
                {
                    distinctVariablesHandles.Add(extr.DDID);
                }
            }

            // -----------------------------------------------------------------------------------------------
            // create types
            // -----------------------------------------------------------------------------------------------
            List<uint> typeHandles = GetDDTypeHandles(distinctVariablesHandles);
            // -----------------------------------------------------------------------------------------------
            // create scalings
            // -----------------------------------------------------------------------------------------------
            Dictionary<uint, List<DSCDDVariable>> scalingHandles = GetDDScalingHandles(distinctVariablesHandles);
            // -----------------------------------------------------------------------------------------------
            // create types
            // -----------------------------------------------------------------------------------------------
            Dictionary<uint, Typedef> typeDictionary = CreateVDTypes(varDesc, typeHandles);
            // -----------------------------------------------------------------------------------------------
            // create scalings
            // -----------------------------------------------------------------------------------------------
            Dictionary<uint, IVDScaling> scalingsDictionary = CreateVDScalings(varDesc, scalingHandles);

            // -----------------------------------------------------------------------------------------------
            // create variables
            // -----------------------------------------------------------------------------------------------
            Dictionary<uint, IVDVariable> variableDictionary = new Dictionary<uint, IVDVariable>();
            {
                // The two lists split the distinct handles by kind, so that each list can be
                // converted with the matching VDVariableKindConstants value.
                List<uint> measurementHandles = new List<uint>();
                List<uint> characteristicHandles = new List<uint>();
                {
                    foreach (uint variableHandle in distinctVariablesHandles)
                    {
                        {
                                // A variable whose keywords include VALUE, VAL_BLK, STRUCTURE or
                                // COM_AXIS becomes a characteristic; any other, including one with
                                // no keywords, becomes a measurement.
                                DSCDDVariable ddVariable = new DSCDDVariable(variableHandle);
                                List<string> variableKeywords = new List<string>();
                                ddVariable.GetKeywords(ref variableKeywords);
                                if (variableKeywords.Contains("VALUE") || variableKeywords.Contains("VAL_BLK") || variableKeywords.Contains("STRUCTURE") || variableKeywords.Contains("COM_AXIS"))
                                {
                                    characteristicHandles.Add(variableHandle);
                                }
                                else
                                {
                                    measurementHandles.Add(variableHandle);
                                }
                            }
                    }

                    // Measurements are created before characteristics, so measurements claim
                    // unique names in varDesc.Variables first.
                    CreateVDMeasurements(varDesc, measurementHandles, scalingsDictionary, symbolTypeDescription, typeDictionary, ref variableDictionary);
                    CreateVDCharacteristics(varDesc, characteristicHandles, scalingsDictionary, typeDictionary, symbolTypeDescription, ref variableDictionary);
                }

                /// <summary>
                /// Creates VarDesc-API-groups (=BlockGroup or Struct) from the DDs DSCDDVariableGroup.
                /// </summary>
                // -----------------------------------------------------------------------------------------------
                // create groups
                // -----------------------------------------------------------------------------------------------
                CreateVDGroups(varDesc, variableDictionary);
            }
        }
        /// <summary>
        /// Maps the names of DD groups that act as classification markers to the classification
        /// given to references found in that group.
        /// </summary>
        private static readonly Dictionary<string, VDVariableClassificationConstants> classificationMatch = new Dictionary<string, VDVariableClassificationConstants>
        {
            { "REF_CHARACTERISTIC", VDVariableClassificationConstants.Reference },
            { "DEF_CHARACTERISTIC", VDVariableClassificationConstants.Definition },
            { "REF_MEASUREMENT", VDVariableClassificationConstants.ReferenceMeasurement },
            { "IN_MEASUREMENT", VDVariableClassificationConstants.Input },
            { "OUT_MEASUREMENT", VDVariableClassificationConstants.Output },
            { "LOC_MEASUREMENT", VDVariableClassificationConstants.Local }
        };
        /// <summary>
        /// Lists which classifications are allowed under each group type. For example,
        /// IN_MEASUREMENT resolves to Input, which is allowed under Function but not under Group,
        /// so under a Group it stays Auto.
        /// </summary>
        private static readonly Dictionary<VDBlockGroupTypeConstants, List<VDVariableClassificationConstants>> validClassification = new Dictionary<VDBlockGroupTypeConstants, List<VDVariableClassificationConstants>>
        {
            { VDBlockGroupTypeConstants.Group, new List <VDVariableClassificationConstants>{VDVariableClassificationConstants.Reference, VDVariableClassificationConstants.ReferenceMeasurement}},
            { VDBlockGroupTypeConstants.Function, new List <VDVariableClassificationConstants>{VDVariableClassificationConstants.Reference, VDVariableClassificationConstants.Definition, VDVariableClassificationConstants.Input, VDVariableClassificationConstants.Output, VDVariableClassificationConstants.Local}}
        };

        /// <summary>
        /// Builds the VD group tree beneath varDesc.RootNode from the DD group at the fixed ASAP2
        /// groups path. If that group cannot be opened, its handle is _NOT_A_DDHANDLE and no groups
        /// or references are created.
        /// </summary>
        private static void CreateVDGroups(VariableDescription varDesc, Dictionary<uint, IVDVariable> variableDictionary)
        {
            ushort errorCode = 0;
            DSCDDVariableGroup ddRootGroup = new DSCDDVariableGroup(@"/Pool/Variables/RTE/ASAP2/Groups", ref errorCode);

            if (ddRootGroup.Handle != DdCDDConstants._NOT_A_DDHANDLE)
            {
                {
                    // set type BLOCK_GROUP for root BlockGroup
                    varDesc.RootNode.Type = VDBlockGroupTypeConstants.Group;
                    // The root is typed Group before recursing, because children without a
                    // FUNCTION or GROUP marker inherit the type passed down here.
                    CreateVDChildGroups(varDesc.RootNode, ddRootGroup, variableDictionary, varDesc.RootNode.Type);
                }
            }
        }



        /// <summary>
        /// Recursive helper method to generate the corresponding tree structure.
        /// </summary>
        /// <param name="vdParentGroup"></param>
        /// <param name="ddParentGroup"></param>
        /// <param name="variableDictionary"></param>
        /// <param name="parentGroupType"></param>
        private static void CreateVDChildGroups(BlockGroup vdParentGroup, DSCDDVariableGroup ddParentGroup, Dictionary<uint, IVDVariable> variableDictionary, VDBlockGroupTypeConstants parentGroupType)
        {
            // Each child DD group is sorted into one of three cases. A FUNCTION or GROUP marker
            // changes the group type for its descendants. A classification marker sets the
            // classification for its own references. Any other name is a real group that gets a VD
            // counterpart. In the marker cases the VD parent itself receives the references and
            // later subgroups.
            var ddGroupIterator = new DdCChildObjectIterator<DSCDDVariableGroup>(ddParentGroup);
            foreach (DSCDDVariableGroup ddGroup in ddGroupIterator)
            {
                // Each child starts from Auto; the recursive call passes the group type only, so a
                // classification reaches only the references read from that same DD group.
                VDVariableClassificationConstants varDesClassification = VDVariableClassificationConstants.Auto; // default is auto
                VDBlockGroupTypeConstants currentGroupType = parentGroupType; // use parentGroupType as default, because sometimes vd-group should be created only aggregated with parent type.
                BlockGroup associatedVDGroup = null;

                // A marker group creates no VD group: the current VD parent stays the target, and
                // only the type passed to descendants changes.
                if (ddGroup.Name == "FUNCTION")
                {
                    currentGroupType = VDBlockGroupTypeConstants.Function;
                    associatedVDGroup = vdParentGroup;
                }
                else if (ddGroup.Name == "GROUP")
                {
                    currentGroupType = VDBlockGroupTypeConstants.Group;
                    associatedVDGroup = vdParentGroup;
                }
                else if (classificationMatch.ContainsKey(ddGroup.Name))
                {
                    associatedVDGroup = vdParentGroup; // classification group represents a kind of flag for all successors
                    // The classification is used only when validClassification lists it for the
                    // current group type. A group type missing from that table always leaves Auto.
                    if (validClassification.ContainsKey(currentGroupType) && validClassification[currentGroupType].Contains(classificationMatch[ddGroup.Name]))
                    {
                        varDesClassification = classificationMatch[ddGroup.Name];
                    }
                }
                else
                {
                    // create group
                    BlockGroup vdGroup = new BlockGroupClass();
                    // A real group inherits the current type, that is, the type set by the nearest
                    // FUNCTION or GROUP marker above it, or Group from the root.
                    vdGroup.Name = ddGroup.Name;
                    vdGroup.Type = currentGroupType;

                    bool alreadyExisted = false;
                    // Reusing a same-named existing subgroup merges DD groups with equal names
                    // under one parent into a single VD group instead of creating duplicates.
                    foreach (BlockGroup be in vdParentGroup.SubGroups)
                    {
                        if (be.Name == vdGroup.Name)
                        {
                            associatedVDGroup = be;
                            alreadyExisted = true;
                            break;
                        }
                    }

                    if (!alreadyExisted)
                    {
                        associatedVDGroup = vdParentGroup.SubGroups.Add(vdGroup);
                    }
                }

                // get variable-references from ddObject properties
                for (int i = 0; i < ddGroup.NumOfProperties; i++)
                {
                    // Each property of the DD group is treated as a possible variable reference;
                    // properties that do not resolve to a valid variable handle are skipped.
                    ushort errorCode = 0;
                    string ddPropName = null;
                    ddGroup.GetPropertyName(ref ddPropName, i);

                    DSCDDVariable ddVariableTarget = ddGroup.GetVariableRefTarget(ddPropName, ref errorCode);

                    if ((ddVariableTarget != null) && (ddVariableTarget.Handle != DdCDDConstants._NOT_A_DDHANDLE))
                    {
                        // get VarDescVariable from flat list
                        if (variableDictionary.ContainsKey(ddVariableTarget.Handle))
                        {
                            // Only variables in variableDictionary, meaning those that passed
                            // validation in CreateVDVariables, can be referenced; references to
                            // others are dropped silently.
                            IVDVariable associatedVDVariable = variableDictionary[ddVariableTarget.Handle];
                            // create a VariableReference in VarDescAPI and setting its classification as defined in matching table above
                            IVDVariableReference vdVarRef = associatedVDGroup.Variables.AddReference(associatedVDVariable);
                            vdVarRef.Classification = varDesClassification;
                            // The link is kept in both directions: the group holds the reference,
                            // and the variable records the group in ReferencingBlockGroups.
                            associatedVDVariable.ReferencingBlockGroups.Add(associatedVDGroup);
                        }
                    }
                }

                // create subgroups
                CreateVDChildGroups(associatedVDGroup, ddGroup, variableDictionary, currentGroupType);
            }
        }


        /// <summary>
        /// Creates list of unique dsd type handles from a list of WP Variables.
        /// </summary>
        /// <param name="variableHandles"></param>
        /// <returns></returns>
        private static List<uint> GetDDTypeHandles(List<uint> variableHandles)
        {
            List<uint> handles = new List<uint>();
            foreach (uint handle in variableHandles)
            {
                DSCDDVariable ddVariable = new DSCDDVariable(handle);
                uint typeHandle = 0;
                ddVariable.GetType(ref typeHandle, 0);

                if ((typeHandle != DdCDDConstants._NOT_A_DDHANDLE) && (!handles.Contains(typeHandle)))
                {
                    handles.Add(typeHandle);
                }
            }
            return handles;
        }



        /// <summary>
        /// Creates dictionary, containing dsd-scaling as key and the WPVars that use them as value.
        /// </summary>
        /// <param name="variableHandles"></param>
        /// <returns></returns>
        private static Dictionary<uint, List<DSCDDVariable>> GetDDScalingHandles(List<uint> variableHandles)
        {
            Dictionary<uint, List<DSCDDVariable>> scalingHandles = new Dictionary<uint, List<DSCDDVariable>>();
            foreach (uint handle in variableHandles)
            {
                DSCDDVariable ddVariable = new DSCDDVariable(handle);
                ushort errorCode = 0;
                DSCDDScaling ddScaling = ddVariable.GetScalingTarget(ref errorCode, 0);
                if (ddScaling.Handle != DdCDDConstants._NOT_A_DDHANDLE)
                {
                    if (!scalingHandles.ContainsKey(ddScaling.Handle))
                    {
                        scalingHandles.Add(ddScaling.Handle, new List<DSCDDVariable>());
                    }

                    if (!scalingHandles[ddScaling.Handle].Contains(ddVariable))
                    {
                        scalingHandles[ddScaling.Handle].Add(ddVariable);
                    }
                }
            }
            return scalingHandles;
        }


        /// <summary>
        /// Creates dictionary, containing dsd-unit as key and the WPScalings that use them as value.
        /// </summary>
        /// <param name="scalingHandles"></param>
        /// <returns></returns>
        private static Dictionary<uint, List<DSCDDScaling>> GetDDUnitHandles(IEnumerable<uint> scalingHandles)
        {
            Dictionary<uint, List<DSCDDScaling>> unitHandles = new Dictionary<uint, List<DSCDDScaling>>();
            foreach (uint handle in scalingHandles)
            {
                DSCDDScaling ddScaling = new DSCDDScaling(handle);

                if (ddScaling.Handle != DdCDDConstants._NOT_A_DDHANDLE)
                {
                    ushort errorCode = 0;

                    DSCDDUnit ddUnit = ddScaling.GetUnitRefTarget(ref errorCode);
                    if (ddUnit.Handle != DdCDDConstants._NOT_A_DDHANDLE)
                    {
                        if (!unitHandles.ContainsKey(ddUnit.Handle))
                        {
                            unitHandles.Add(ddUnit.Handle, new List<DSCDDScaling>());
                        }

                        if (!unitHandles[ddUnit.Handle].Contains(ddScaling))
                        {
                            unitHandles[ddUnit.Handle].Add(ddScaling);
                        }
                    }
                }
            }
            return unitHandles;
        }


        /// <summary>
        /// Creates dictionary of VD types of WP types.
        /// </summary>
        /// <param name="varDescription"></param>
        /// <param name="typeHandles"></param>
        /// <returns></returns>
        private static Dictionary<uint, Typedef> CreateVDTypes(VariableDescription varDescription, List<uint> typeHandles)
        {
            Dictionary<uint, Typedef> typedefDictionary = new Dictionary<uint, Typedef>();
            foreach (uint variableTypedefHandle in typeHandles)
            {
                DSCDDTypedef ddTypedef = new DSCDDTypedef(variableTypedefHandle);
                Typedef typedef = new TypedefClass();
                string name = string.Empty;
                ddTypedef.GetName(ref name);
                // The DD name serves as both prefix and proposal, so a clash yields that name plus
                // a number, for example an existing "T" gives "T1".
                typedef.Name = CreateUniqueTypeName(name, name, varDescription.Typedefs);
                BaseTypeEnum tempBaseType = BaseTypeEnum.UNDEFINED;
                ddTypedef.GetBaseType(ref tempBaseType);
                // Throws when the DD base type has no entry in typesDict, which aborts the whole
                // extraction.
                typedef.BaseType = GetVDBaseType(tempBaseType);

                string description = string.Empty;
                ddTypedef.GetDescription(ref description);
                typedef.Description = description;
                // MOT is the value kept if GetAddressMode leaves the argument unchanged, and it
                // maps to RecordLayout.
                AddressModeEnum addressMode = AddressModeEnum.MOT;
                ddTypedef.GetAddressMode(ref addressMode);
                typedef.AddressMode = GetVDAddressMode(addressMode);
                typedef.Alignment = VDAlignmentConstants.AlignmentDefault;

                if (ShowValidationResults(typedef.Validate(VDValidationLevelConstants.ExternalDatabase)))
                {
                    // The dictionary stores the object returned by Typedefs.Add, not the local
                    // one, so variables are linked to the instance held by the description.
                    Typedef newTypedef = varDescription.Typedefs.Add(typedef);
                    typedefDictionary.Add(variableTypedefHandle, newTypedef);
                }
            }
            return typedefDictionary;
        }

        /// <summary>
        /// Creates dictionary of VD scalings of DD scalings.
        /// </summary>
        /// <param name="varDescription"></param>
        /// <param name="scalingHandles"></param>
        /// <returns></returns>
        private static Dictionary<uint, IVDScaling> CreateVDScalings(VariableDescription varDescription, Dictionary<uint, List<DSCDDVariable>> scalingHandles)
        {
            Dictionary<uint, IVDScaling> scalingDictionary = new Dictionary<uint, IVDScaling>();
            Dictionary<uint, List<DSCDDScaling>> unitHandles = GetDDUnitHandles(scalingHandles.Keys);
            foreach (uint scalingHandle in scalingHandles.Keys)
            {
                DSCDDScaling ddScaling = new DSCDDScaling(scalingHandle);
                IVDScaling scaling = new ScalingClass();
                // Unlike types, a clashing scaling name is replaced by "Scaling" plus a number
                // rather than by the DD name plus a number.
                scaling.Name = CreateUniqueScalingName("Scaling", ddScaling.Name, varDescription.Scalings);
                // LSB 1 and offset 0 are the identity scaling, kept when the DD scaling does not
                // write a value.
                double lsb = 1;
                ddScaling.GetLsb(ref lsb);
                double offset = 0;
                ddScaling.GetOffset(ref offset);
                scaling.LSB = lsb;
                scaling.Offset = offset;
                // Scans every unit for one whose scaling list holds this scaling; if more than one
                // matches, the last one scanned sets Unit, and with none Unit is not set.
                foreach (uint unitHandle in unitHandles.Keys)
                {
                    if (unitHandles[unitHandle].Contains(ddScaling))
                    {
                        scaling.Unit = new DSCDDUnit(unitHandle).Name;
                    }
                }
                // The format depends on the variables using this scaling as well as on the scaling
                // itself; see evaluateFormatString.
                scaling.Format = evaluateFormatString(ddScaling, scalingHandles, scalingHandle, lsb, offset);

                if (ShowValidationResults(scaling.Validate(VDValidationLevelConstants.ExternalDatabase)))
                {
                    scalingDictionary.Add(scalingHandle, varDescription.Scalings.Add(scaling));
                }
            }
            return scalingDictionary;
        }

        /// <summary>
        /// Thin wrapper that fixes the kind to Measurement; the ref on variableDictionary is not
        /// needed, since entries are added to the same dictionary object.
        /// </summary>
        private static void CreateVDMeasurements(VariableDescription varDescription, List<uint> measurementHandles, Dictionary<uint, IVDScaling> scalingsDictionary, Dictionary<string, XmlDocument> symbolTypeDescription, Dictionary<uint, Typedef> typeDictionary, ref Dictionary<uint, IVDVariable> variableDictionary)
        {
            CreateVDVariables(varDescription, measurementHandles, VDVariableKindConstants.Measurement, scalingsDictionary, typeDictionary, symbolTypeDescription, variableDictionary);
        }

        /// <summary>
        /// Like CreateVDMeasurements, but with kind Characteristic; its parameters are ordered
        /// differently and are forwarded in CreateVDVariables order.
        /// </summary>
        private static void CreateVDCharacteristics(VariableDescription varDescription, List<uint> characteristicHandles, Dictionary<uint, IVDScaling> scalingsDictionary, Dictionary<uint, Typedef> typeDictionary, Dictionary<string, XmlDocument> symbolTypeDescription, ref Dictionary<uint, IVDVariable> variableDictionary)
        {
            CreateVDVariables(varDescription, characteristicHandles, VDVariableKindConstants.Characteristic, scalingsDictionary, typeDictionary, symbolTypeDescription, variableDictionary);
        }

        /// <summary>
        /// Creates the VD variables of the given kind from DD variables; the created ones are added to variableDictionary.
        /// </summary>
        private static void CreateVDVariables(VariableDescription varDescription, List<uint> variableHandles, VDVariableKindConstants kind, Dictionary<uint, IVDScaling> scalingsDictionary, Dictionary<uint, Typedef> typeDictionary, Dictionary<string, XmlDocument> symbolTypeDescription, Dictionary<uint, IVDVariable> variableDictionary)
        {
            // Type, scaling, byte order and limits are optional. Each is set only when the DD side
            // supplies it: a known dictionary key, or a return code of 0.
            foreach (uint variableHandle in variableHandles)
            {
                DSCDDVariable ddVariable = new DSCDDVariable(variableHandle);
                IVDVariable variable = new VariableClass();
                // If the DD name is already taken, the result is "Variable" plus a number, not the
                // DD name plus a number.
                variable.Name = CreateUniqueVariableName("Variable", ddVariable.Name, varDescription.Variables);
                variable.Kind = kind;

                uint typeHandle = DdCDDConstants._NOT_A_DDHANDLE;
                ddVariable.GetType(ref typeHandle, 0);
                if (typeDictionary.ContainsKey(typeHandle))
                {
                    variable.Typedef = typeDictionary[typeHandle];
                }

                ushort errorCode = 0;
                DSCDDScaling ddScaling = ddVariable.GetScalingTarget(ref errorCode, 0);
                if (scalingsDictionary.ContainsKey(ddScaling.Handle))
                {
                    variable.Scaling = scalingsDictionary[ddScaling.Handle];
                }

                ByteOrderEnum byteOrder = ByteOrderEnum._INTEL_BYTE_ORDER;
                // A nonzero return code from GetByteOrder leaves the VD byte order at its default
                // instead of using the preset Intel value.
                if (ddVariable.GetByteOrder(ref byteOrder) == 0)
                {
                    variable.ByteOrder = GetVDByteOrder(byteOrder);
                }
                setMinMax(ddVariable, variable);

                if (symbolTypeDescription.ContainsKey(ddVariable.Name))
                {
                    // The shared XmlDocument is cloned, because MarkComponentsOfStruct writes Mark
                    // attributes into it and other variables with that key must see an unmarked
                    // copy.
                    variable.TypeInformation = (XmlDocument)symbolTypeDescription[ddVariable.Name].Clone();
                    MarkComponentsOfStruct(variable, variable.TypeInformation);
                }

                if (ShowValidationResults(variable.Validate(VDValidationLevelConstants.ExternalDatabase)))
                {
                    // Only variables that pass validation enter variableDictionary, so group
                    // references and later lookups never see rejected ones.
                    variableDictionary.Add(variableHandle, varDescription.Variables.Add(variable));
                }
            }
        }

        /// <summary>
        /// Chooses a display format for a scaling in up to three steps. First it uses the scaling's
        /// own format if that is not "%g". Next it uses one format shared by all variables using
        /// the scaling. Last it computes a format from LSB, offset and the variables' base types.
        /// </summary>
        private static string evaluateFormatString(DSCDDScaling ddScaling, Dictionary<uint, List<DSCDDVariable>> scalingHandles, uint currentScalingHandle, double lsb, double offset)
        {
            ushort errorCode = 0;

            string formatString = "%g";
            ddScaling.GetFormat(ref formatString);
            // The "%g" preset is also what stays if GetFormat does not write a value, so an unset
            // format and an explicit "%g" are both treated as "no format".
            if (formatString == "%g")
            {
                formatString = string.Empty;
                // A common variable format is accepted only if every variable has one and all are
                // equal. For example, "%8.3" and "%8.3" give "%8.3", while "%8.3" and "%6.2", or
                // any empty format, fall through to computation.
                foreach (DSCDDVariable var in scalingHandles[currentScalingHandle])
                {
                    string temp = string.Empty;
                    errorCode = var.GetFormat(ref temp, 0);
                    if (string.IsNullOrEmpty(temp))
                    {
                        formatString = string.Empty;
                        break;
                    }
                    else if (string.IsNullOrEmpty(formatString))
                    {
                        formatString = temp;
                    }
                    else if (formatString != temp)
                    {
                        formatString = string.Empty;
                        break;
                    }
                }

                if (string.IsNullOrEmpty(formatString))
                {
                    // Collects distinct base types from variables whose type target is valid and
                    // whose GetBaseType returns 0; the list may end up empty.
                    List<BaseTypeEnum> variableBaseTypeHandles = new List<BaseTypeEnum>();
                    foreach (DSCDDVariable var in scalingHandles[currentScalingHandle])
                    {
                        BaseTypeEnum tempBaseType;

                        DSCDDTypedef ddTypedef = var.GetTypeTarget(ref errorCode, 0);
                        if (ddTypedef.Handle != DdCDDConstants._NOT_A_DDHANDLE)
                        {
                            tempBaseType = BaseTypeEnum.UNDEFINED;
                            if (ddTypedef.GetBaseType(ref tempBaseType) == 0 && !variableBaseTypeHandles.Contains(tempBaseType))
                            {
                                variableBaseTypeHandles.Add(tempBaseType);
                            }
                        }
                    }
                    formatString = GetFormatString(lsb, offset, variableBaseTypeHandles);
                }
            }

            return formatString;
        }

        /// <summary>
        /// Marks, in the variable's cloned type XML, the chain of struct components named by a
        /// dotted variable name. A name without a dot, or XML without a root Typedef element,
        /// leaves the document unchanged.
        /// </summary>
        private static void MarkComponentsOfStruct(IVDVariable vdVariable, XmlDocument typeInfo)
        {
            if (!vdVariable.Name.Contains("."))
            {
                return;
            }

            string[] hierarchy = vdVariable.Name.Split(new char[] { '.' });

            XmlNode rootNode = typeInfo.SelectSingleNode("/Typedef");

            if (rootNode == null)
            {
                return;
            }

            // Starts at level 1, because segment 0 of the name stands for the root Typedef itself.
            MarkComponent(rootNode, hierarchy, 1);
        }

        /// <summary>
        /// At each level it finds the first child component whose dotted SymbolName has the same
        /// segment at this position, sets Mark="0" on it and descends. For example, "s.in.x" marks
        /// the component with SymbolName "s.in", then its child "s.in.x", and stops at level 3.
        /// </summary>
        private static void MarkComponent(XmlNode typedef, string[] hierarchy, int level)
        {
            if (hierarchy.Length <= level)
            {
                return;
            }

            XmlNodeList components = typedef.SelectNodes("Components/Typedef");
            if (components != null)
            {
                foreach (XmlNode typedefNode in components)
                {
                    if (typedefNode.Attributes != null && typedefNode.Attributes["SymbolName"] != null)
                    {
                        string[] symbolNames = typedefNode.Attributes["SymbolName"].Value.Split(new char[] { '.' });
                        if ((symbolNames.Length > level) && (symbolNames[level] == hierarchy[level]))
                        {
                            ((XmlElement)typedefNode).SetAttribute("Mark", "0");
                            MarkComponent(typedefNode, hierarchy, level + 1);
                            // Only the first matching component per level is marked; recursion
                            // stops when no component matches or the name's segments are used up.
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The plain limits become the weak limits and the extended limits become the hard Min and
        /// Max; each is copied only when its getter returns 0, so a failed read leaves the VD value
        /// as it was.
        /// </summary>
        private static void setMinMax(DSCDDVariable ddVariable, IVDVariable vdVariable)
        {
            double tempValue = 0;
            if (ddVariable.GetMax(ref tempValue, 0) == 0)
            {
                vdVariable.LimitInfo.MaxWeak = tempValue;
            }

            if (ddVariable.GetMin(ref tempValue, 0) == 0)
            {
                vdVariable.LimitInfo.MinWeak = tempValue;
            }

            if (ddVariable.GetExtendedMax(ref tempValue, 0) == 0)
            {
                vdVariable.LimitInfo.Max = tempValue;
            }

            if (ddVariable.GetExtendedMin(ref tempValue, 0) == 0)
            {
                vdVariable.LimitInfo.Min = tempValue;
            }
        }

        /// <summary>
        /// Creates unique name from a given proposal name, by adding consecutive numbers/Ids, until a unique name is found.
        /// If proposal name is empty, namePrefix is used as proposal name.
        /// </summary>
        /// <param name="namePrefix"></param>
        /// <param name="proposalName"></param>
        /// <param name="scalings"></param>
        /// <returns></returns>
        public static string CreateUniqueScalingName(string namePrefix, string proposalName, Scalings scalings)
        {
            bool proposalFree = false;
            int lastIndex = 0;

            if (string.IsNullOrEmpty(proposalName))
            {
                proposalName = namePrefix;
            }

            foreach (IVDScaling sc in scalings)
            {
                if (sc != null)
                {
                    // Despite its name, proposalFree becomes true when the proposal is already
                    // taken; the true case then uses the numbered name.
                    proposalFree |= sc.Name.Equals(proposalName);
                    if (sc.Name.StartsWith(namePrefix))
                    {
                        string idString = sc.Name.Substring(namePrefix.Length);
                        int idInt;
                        if (int.TryParse(idString, out idInt))
                        {
                            if (idInt >= lastIndex)
                            {
                                lastIndex = idInt + 1;
                            }
                        }
                        else
                        {
                            // A name equal to the bare prefix sets lastIndex to 1, because it
                            // counts as number 0. Names with a non-numeric suffix are ignored.
                            if (sc.Name.Length == namePrefix.Length)
                            {
                                lastIndex = 1;
                            }
                        }
                    }
                }
            }

            if (proposalFree == false)
            {
                return proposalName;
            }
            else
            {
                return namePrefix + lastIndex.ToString();
            }
        }


        /// <summary>
        /// Creates unique name from a given proposal name, by adding consecutive numbers/Ids, until a unique name is found.
        /// If proposal name is empty, namePrefix is used as proposal name
        /// </summary>
        /// <param name="namePrefix"></param>
        /// <param name="proposalName"></param>
        /// <param name="types"></param>
        /// <returns></returns>
        public static string CreateUniqueTypeName(string namePrefix, string proposalName, Typedefs types)
        {
            bool proposalFree = false;
            int lastIndex = 0;

            if (string.IsNullOrEmpty(proposalName))
            {
                proposalName = namePrefix;
            }

            foreach (Typedef sc in types)
            {
                if (sc != null)
                {
                    proposalFree |= sc.Name.Equals(proposalName);
                    if (sc.Name.StartsWith(namePrefix))
                    {
                        string idString = sc.Name.Substring(namePrefix.Length);
                        int idInt;
                        if (int.TryParse(idString, out idInt))
                        {
                            if (idInt >= lastIndex)
                            {
                                lastIndex = idInt + 1;
                            }
                        }
                        else
                        {
                            if (sc.Name.Length == namePrefix.Length)
                            {
                                lastIndex = 1;
                            }
                        }
                    }
                }
            }

            if (proposalFree == false)
            {
                return proposalName;
            }
            else
            {
                return namePrefix + lastIndex.ToString();
            }
        }


        /// <summary>
        /// Creates unique name from a given proposal name, by adding consecutive numbers/Ids, until a unique name is found.
        /// If proposal name is empty, namePrefix is used as proposal name
        /// </summary>
        /// <param name="namePrefix"></param>
        /// <param name="proposalName"></param>
        /// <param name="variables"></param>
        /// <returns></returns>
        public static string CreateUniqueVariableName(string namePrefix, string proposalName, Variables variables)
        {
            bool proposalFree = false;
            int lastIndex = 0;

            if (string.IsNullOrEmpty(proposalName))
            {
                proposalName = namePrefix;
            }

            foreach (IVDVariable var in variables)
            {
                if (var != null)
                {
                    proposalFree |= var.Name.Equals(proposalName);
                    if (var.Name.StartsWith(namePrefix))
                    {
                        string idString = var.Name.Substring(namePrefix.Length);
                        int idInt;
                        if (int.TryParse(idString, out idInt))
                        {
                            if (idInt >= lastIndex)
                            {
                                lastIndex = idInt + 1;
                            }
                        }
                        else
                        {
                            if (var.Name.Length == namePrefix.Length)
                            {
                                lastIndex = 1;
                            }
                        }
                    }
                }
            }

            if (proposalFree == false)
            {
                return proposalName;
            }
            else
            {
                return namePrefix + lastIndex.ToString();
            }
        }



        /// <summary>
        /// Looks the DD base type up in typesDict and throws when the value has no entry, rather
        /// than falling back to a default.
        /// </summary>
        private static BaseType GetVDBaseType(BaseTypeEnum ddBaseType)
        {
            if (typesDict.ContainsKey(ddBaseType))
            {
                return typesDict[ddBaseType];
            }
            throw new Exception("BaseTypeEnum not handled.");
        }
        /// <summary>
        /// Maps DD base types to VD base types. Several structural or wide types map to Undefined,
        /// and all BIT and BYTE variants map to sLong8.
        /// </summary>
        private static readonly Dictionary<BaseTypeEnum, BaseType> typesDict = new Dictionary<BaseTypeEnum, BaseType>()
            {
                {BaseTypeEnum.A_INT64, BaseType.Undefined },
                {BaseTypeEnum.BIT, BaseType.sLong8},
                {BaseTypeEnum.BIT_COMPLEX, BaseType.sLong8},
                {BaseTypeEnum.IEEE_FLOAT32, BaseType.Float32 },
                {BaseTypeEnum.IEEE_DOUBLE64, BaseType.Float64 },
                {BaseTypeEnum.TwoS_Comp, BaseType.sLong32},
                {BaseTypeEnum.IntelSINT16, BaseType.sLong16},
                {BaseTypeEnum.IntelSINT32, BaseType.sLong32},
                {BaseTypeEnum.S_INT64, BaseType.sLong64 },
                {BaseTypeEnum.BYTE, BaseType.sLong8},
                {BaseTypeEnum.SHORT, BaseType.sLong32Motorola },
                {BaseTypeEnum.MotorolaSINT16, BaseType.sLong16Motorola},
                {BaseTypeEnum.MotorolaSINT32, BaseType.sLong32Motorola},
                {BaseTypeEnum.MotorolaSINT64, BaseType.sLong64Motorola},
                {BaseTypeEnum.STRUCTURE, BaseType.Undefined},
                {BaseTypeEnum.U_INT32, BaseType.uLong32},
                {BaseTypeEnum.IntelUINT16, BaseType.uLong16},
                {BaseTypeEnum.IntelUINT32, BaseType.uLong32},
                {BaseTypeEnum.U_INT64,BaseType.uLong64},
                {BaseTypeEnum.CHAR, BaseType.uLong8},
                {BaseTypeEnum.BITVECTOR, BaseType.Undefined},
                {BaseTypeEnum.UNDEFINED, BaseType.Undefined}
            };

        /// <summary>
        /// Byte orders missing from byteOrders map to Undefined; each Intel or Motorola entry maps
        /// to its matching byte-first order.
        /// </summary>
        private static VDByteOrderConstants GetVDByteOrder(ByteOrderEnum ddByteOrder)
        {
            if (byteOrders.ContainsKey(ddByteOrder))
            {
                return byteOrders[ddByteOrder];
            }
            return VDByteOrderConstants.Undefined;
        }
        private static readonly Dictionary<ByteOrderEnum, VDByteOrderConstants> byteOrders = new Dictionary<ByteOrderEnum, VDByteOrderConstants>()
            {
                {ByteOrderEnum._INTEL_BYTE_ORDER, VDByteOrderConstants.LeastSignificantByteFirst},
                {ByteOrderEnum._OPPOSITE_INTEL_BYTE_ORDER, VDByteOrderConstants.MostSignificantByteFirst},
                {ByteOrderEnum._MOTOROLA_BYTE_ORDER, VDByteOrderConstants.MostSignificantByteFirst},
                {ByteOrderEnum._OPPOSITE_MOTOROLA_BYTE_ORDER, VDByteOrderConstants.LeastSignificantByteFirst},
                {ByteOrderEnum._PDP1117_BYTE_ORDER, VDByteOrderConstants.Undefined}
            };



        /// <summary>
        /// Address modes missing from addressModes fall back to RecordLayout, the same target as
        /// MOT.
        /// </summary>
        private static VDAddressModeConstants GetVDAddressMode(AddressModeEnum ddAddressMode)
        {
            if (addressModes.ContainsKey(ddAddressMode))
            {
                return addressModes[ddAddressMode];
            }
            return VDAddressModeConstants.RecordLayout;
        }
        private static readonly Dictionary<AddressModeEnum, VDAddressModeConstants> addressModes = new Dictionary<AddressModeEnum, VDAddressModeConstants>()
            {
                {AddressModeEnum.MOT,VDAddressModeConstants.RecordLayout },
                {AddressModeEnum.DIR,VDAddressModeConstants.Direct },
                {AddressModeEnum.REG, VDAddressModeConstants.Register },
                {AddressModeEnum.PTR,VDAddressModeConstants.Pointer },
                {AddressModeEnum.IDX,VDAddressModeConstants.Indexed }
            };







        /// <summary>
        /// Builds a printf-style "%width.precision" format. Precision is the number of decimal
        /// places in LSB, found by multiplying by 10 until the value is near an integer, up to 16
        /// places. Width comes from the largest absolute physical value reachable over the listed
        /// integer ranges. For example, LSB 0.01, offset 0 and IntelUINT16 give 2 places and a
        /// maximum of 655.35 with 3 integer digits, so the result is "%6.2". Any exception yields
        /// "%12.6".
        /// </summary>
        private static string GetFormatString(double LSB, double Offset, List<BaseTypeEnum> baseTypes)
        {
            string formatString = string.Empty;
            try
            {
                int numberOfDecimalPlaces = 0;
                double lsbHelper = LSB;
                // The tolerance grows by a factor of 10 with each step, as lsbHelper does, so
                // rounding errors from the repeated multiplication do not add spurious places; LSB
                // 1 gives 0 places at once.
                while (Math.Abs(Math.Floor(lsbHelper + 0.5) - lsbHelper) > Math.Pow(10, numberOfDecimalPlaces) * 1e-15)
                {
                    lsbHelper *= 10;
                    numberOfDecimalPlaces++;
                    if (numberOfDecimalPlaces > 15)
                    {
                        break;
                    }
                }

                long upperLimit = 0;
                long lowerLimit = 0;
                double examinedValue = 0;

                // Base types not listed in the switch keep the limits left by the previous
                // iteration, or zero on the first one. UNDEFINED, STRUCTURE and BITVECTOR do not
                // contribute.
                foreach (BaseTypeEnum bt in baseTypes)
                {
                    switch (bt)
                    {
                        case BaseTypeEnum.BIT:
                            upperLimit = 1;
                            lowerLimit = 0;
                            break;
                        case BaseTypeEnum.BYTE:
                            upperLimit = 127;
                            lowerLimit = -128;
                            break;
                        case BaseTypeEnum.CHAR:
                            upperLimit = 255;
                            lowerLimit = 0;
                            break;
                        case BaseTypeEnum.IntelSINT16:
                            upperLimit = 32767;
                            lowerLimit = -32768;
                            break;
                        case BaseTypeEnum.IntelSINT32:
                            upperLimit = 2147483647;
                            lowerLimit = -2147483648;
                            break;
                        case BaseTypeEnum.IntelUINT16:
                            upperLimit = 65535;
                            lowerLimit = 0;
                            break;
                        case BaseTypeEnum.IntelUINT32:
                            upperLimit = 4294967295;
                            lowerLimit = 0;
                            break;
                        case BaseTypeEnum.IEEE_FLOAT32:
                            // A floating-point type returns a fixed format at once, whatever other
                            // base types are in the list; SHORT and A_INT64 likewise return
                            // "%5.0".
                            formatString = string.Format("%12.6");
                            return formatString;
                        case BaseTypeEnum.IEEE_DOUBLE64:
                            formatString = string.Format("%12.6");
                            return formatString;
                        case BaseTypeEnum.SHORT:
                        case BaseTypeEnum.A_INT64:
                            formatString = string.Format("%5.0");
                            return formatString;
                        case BaseTypeEnum.UNDEFINED:
                            continue;
                        case BaseTypeEnum.STRUCTURE:
                            continue;
                        case BaseTypeEnum.BITVECTOR:
                            continue;
                    }

                    // Physical value = raw * LSB - Offset, taken at both ends of the raw range.
                    // For example, IntelSINT16 with LSB 1 and offset 0 gives max(32767, 32768) =
                    // 32768.
                    double currentNumberOfDigits = Math.Max(Math.Abs(upperLimit * LSB - Offset), Math.Abs((lowerLimit * LSB) - Offset));
                    examinedValue = Math.Max(currentNumberOfDigits, examinedValue);

                }

                ushort integerPlacesBeforeDecimalPlaces = 0;
                // Counts integer digits by dividing by 10 until the value is at most 1: 32768
                // gives 5 and 655.35 gives 3, while an empty base-type list leaves 0.
                while (examinedValue > 1)
                {
                    examinedValue *= 0.1;
                    integerPlacesBeforeDecimalPlaces++;
                }

                if (numberOfDecimalPlaces == 0)
                {
                    // With no decimal places the width is just the integer digit count, for
                    // example "%5.0". Otherwise one extra position is added for the decimal point.
                    formatString = string.Format("%{0:d}.0", integerPlacesBeforeDecimalPlaces);
                }
                else
                {
                    formatString = string.Format("%{0:d}.{1:d}", (integerPlacesBeforeDecimalPlaces + numberOfDecimalPlaces + 1), numberOfDecimalPlaces);
                }
            }
            catch
            {
                formatString = "%12.6";
            }
            return formatString;
        }
    }
}
