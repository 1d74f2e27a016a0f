namespace torneTec.SystemDesk.Components.DDExtractor
{
    using System;
    using System.Collections.Generic;
    using System.Xml;

    using dsdddotnetapi;

    using torneTec.Common.BasicVarDesc;

    /// <summary>
    /// Builds XML type descriptions for generated symbols identified by DDID. The static Extract
    /// handles each distinct handle once: it runs the instance Extract on it, then stores an
    /// XmlDocument under the symbol's dotted name. The name and the document both come from
    /// climbing the object tree two parents at a time, until reaching the object whose parent is a
    /// typedef. From that root, Typedef elements carry BaseType, SymbolName and an optional Width
    /// and are nested recursively inside Components elements. A separate helper joins the GUIDs
    /// found in a variable's source-reference XML with colons.
    /// </summary>
    public class GeneratedSymbolExtractor : EntityExtractorBase<object>
    {
        #region Methods

        public GeneratedSymbolExtractor(uint DDID)
            : base(null, null, false)
        {
            this.DDID = DDID;
        }

        public override void Extract(torneTec.SystemDesk.Components.RteGenerationController.ExportedTypes.IRte rteConfig, IOs osConfig)
        {
            var ddVariable = new DSCDDVariable(DDID);
            // The handle is checked before the variable's source references are read.
            CheckDDHandle(ddVariable.Handle);
            var SrcRefs = new List<string>();
            ddVariable.GetSrcRefs(ref SrcRefs);
        }

        /// <summary>
        /// Collects the type information of the generated symbols: symbol name -> type of its root structure.
        /// </summary>
        /// <param name="symbolExtractors">Extractors of the generated symbols.</param>
        /// <param name="varDesc">Variable description being built.</param>
        /// <param name="symbolTypeDescription">Table of the symbols' type information.</param>
        public static void Extract(List<GeneratedSymbolExtractor> symbolExtractors, VariableDescription varDesc, ref Dictionary<string, XmlDocument> symbolTypeDescription)
        {
            // Handles already processed are remembered here, so extractors that share a DDID are
            // handled once; Contains is a linear search per extractor.
            var distinctSymbolHandles = new List<uint>();
            foreach (GeneratedSymbolExtractor extractor in symbolExtractors)
            {
                if (!distinctSymbolHandles.Contains(extractor.DDID))
                {
                    distinctSymbolHandles.Add(extractor.DDID);
                    extractor.Extract(null, null);
                    // The indexer overwrites an existing key instead of throwing as Add would, so
                    // two handles that yield the same dotted name leave only the later document.
                    symbolTypeDescription[GetSymbolName(extractor.DDID)] = GetTypeInfo(extractor.DDID);
                }
            }
        }

        /// <summary>
        /// An empty or null list gives an empty string; two references with GUIDs A and B give
        /// "A:B", each in the default hyphenated Guid format.
        /// </summary>
        private static string getSourceRef(uint ddSymbol)
        {
            string srcRef = string.Empty;
            var ddVariable = new DSCDDVariable(ddSymbol);
            var opaqueData = new List<string>();
            ddVariable.GetSrcRefs(ref opaqueData);

            if (opaqueData != null)
            {
                foreach (var item in opaqueData)
                {
                    if (String.IsNullOrEmpty(srcRef))
                    {
                        srcRef += GetGuid(item);
                    }
                    else
                    {
                        srcRef += ":" + GetGuid(item);
                    }
                }
            }

            return srcRef;
        }

        /// <summary>
        /// Each reference is parsed as XML, and the text of the root's "guid" child is read;
        /// malformed XML, a missing node or a badly formed GUID raises an exception from the XML or
        /// Guid APIs.
        /// </summary>
        private static Guid GetGuid(string sourceReference)
        {
            var docSrcRef = new XmlDocument();
            docSrcRef.LoadXml(sourceReference);
            var strGuid = docSrcRef.DocumentElement.SelectSingleNode("guid/text()").Value;
            var guid = new Guid(strGuid);
            return guid;
        }

        /// <summary>
        /// A direct child of a typedef returns its own name. Otherwise the name of the object two
        /// levels up is prepended repeatedly, so the level in between never appears: member x under
        /// root y gives "y.x".
        /// </summary>
        private static string GetSymbolName(uint ddSymbol)
        {
            string myName = string.Empty;

            DSCDDObject ddObject = new DSCDDObject(ddSymbol);
            if (ddObject.Parent.ObjectKind == ObjectKindEnum.DSO_OK_TYPEDEF_OBJECT)
            {
                return ddObject.Name;
            }

            myName = ddObject.Name;
            do
            {
                ddObject = ddObject.Parent.Parent;
                myName = ddObject.Name + "." + myName;
            }
            while (ddObject.Parent.ObjectKind != ObjectKindEnum.DSO_OK_TYPEDEF_OBJECT);

            return myName;
        }

        /// <summary>
        /// The same two-level climb reaches the root variable, so every member of one structure
        /// yields a document describing the whole root.
        /// </summary>
        private static XmlDocument GetTypeInfo(uint ddSymbol)
        {
            var ddObject = new DSCDDObject(ddSymbol);
            while (ddObject.Parent.ObjectKind != ObjectKindEnum.DSO_OK_TYPEDEF_OBJECT)
            {
                ddObject = ddObject.Parent.Parent;
            }

            var doc = new XmlDocument();

            GetTypdefWithComponents(doc, ddObject.Handle, null);

            return doc;
        }

        /// <summary>
        /// Only the first call, with a null parent, appends to the document itself, which can hold
        /// just one root element; deeper calls go into the parent's Components element.
        /// </summary>
        private static XmlElement GetTypdefWithComponents(XmlDocument doc, uint hVariable, XmlElement parent)
        {
            var variable = new DSCDDVariable(hVariable);
            ushort errorCode = 0;
            XmlElement newXmlElement = GetTypedef(doc, variable);

            if (parent == null)
            {
                doc.AppendChild(newXmlElement);
            }
            else
            {
                parent.AppendChild(newXmlElement);
            }

            List<uint> components = variable.GetComponents(ref errorCode);
            if (components != null && components.Count > 0)
            {
                // A Components element is created only when the variable has at least one
                // component; each component's child variables are described recursively.
                XmlElement componentElement = doc.CreateElement("Components");
                newXmlElement.AppendChild(componentElement);

                foreach (var component in components)
                {
                    var componentInfo = new DSCDDObject(component);
                    var children = new DdCChildObjectIterator<DSCDDVariable>(componentInfo);
                    foreach (DSCDDVariable child in children)
                    {
                        GetTypdefWithComponents(doc, child.Handle, componentElement);
                    }
                }
            }

            return newXmlElement;
        }

        /// <summary>
        /// A base type outside the table throws, which aborts the description of the whole root
        /// structure.
        /// </summary>
        private static string GetSymbolTypeName(BaseTypeEnum type)
        {
            if (typeDict.ContainsKey(type))
            {
                return typeDict[type];
            }

            throw new Exception(string.Format("Unsupported data type: {0}", type));
        }

        private static XmlElement GetTypedef(XmlDocument doc, DSCDDVariable ddVariable)
        {
            ushort returnCode = 0;
            // If GetBaseType leaves the preset DSC_BT_UNKNOWN, the lookup below throws, because
            // that value is not in the table.
            var type = BaseTypeEnum.DSC_BT_UNKNOWN;
            var ddTypedef = ddVariable.GetTypeTarget(ref returnCode);
            ddTypedef.GetBaseType(ref type);

            XmlElement typedefElement = doc.CreateElement("Typedef");
            typedefElement.SetAttribute("BaseType", GetSymbolTypeName(type));
            typedefElement.SetAttribute("SymbolName", GetSymbolName(ddVariable.Handle));
            uint width = 0;
            ddVariable.GetWidth(ref width);
            // A width of zero leaves the Width attribute out.
            if (width > 0)
            {
                typedefElement.SetAttribute("Width", width.ToString());
            }

            return typedefElement;
        }

        #endregion // Methods

        #region Static members

        /// <summary>
        /// Ten base types are mapped; signed integers get SINT names, and structures get STRUCT.
        /// </summary>
        private static readonly Dictionary<BaseTypeEnum, string> typeDict = new Dictionary<BaseTypeEnum, string>
            { 
              { BaseTypeEnum.DSC_BT_BOOLEAN, "BOOL" }, 
              { BaseTypeEnum.DSC_BT_FLOAT32, "FLOAT32" }, 
              { BaseTypeEnum.DSC_BT_FLOAT64, "FLOAT64" }, 
              { BaseTypeEnum.DSC_BT_INT8, "SINT8" }, 
              { BaseTypeEnum.DSC_BT_INT16, "SINT16" }, 
              { BaseTypeEnum.DSC_BT_INT32, "SINT32" }, 
              { BaseTypeEnum.DSC_BT_UINT8, "UINT8" }, 
              { BaseTypeEnum.DSC_BT_UINT16, "UINT16" }, 
              { BaseTypeEnum.DSC_BT_UINT32, "UINT32" } ,
              { BaseTypeEnum.DSC_BT_STRUCT, "STRUCT" }
            };

        #endregion // Static members
    }
}
