/*
 * Checks how generated variables, symbols and scalings become a VariableDescription, the mapping
 * table the extraction service produces. The Extract helper registers a generated-variable
 * extractor for each name under /Pool/V, runs the host and returns the mapping table. The first
 * test covers typedef mapping, scalings, limits, byte order, struct type information and the ASAP2
 * group tree. The other tests cover unique name creation and the order in which a scaling's format
 * is chosen.
 */
using System.Linq;
using System.Xml;
using torneTec.Common.BasicVarDesc;
using torneTec.SystemDesk.Components.DDExtractor;
using Xunit;

namespace DDExtractor.Tests
{
    public class VariableDescriptionTests
    {
        private const string Ecu = "<EcuConfiguration><Module Name='Rte' Definition='/A/Rte'/></EcuConfiguration>";

        /// <summary>
        /// Single() throws if extraction produced no mapping table or more than one, so every
        /// caller expects exactly one.
        /// </summary>
        private static VariableDescription Extract(Host host, params string[] variables)
        {
            foreach (string variable in variables)
            {
                host.Part.AddGeneratedVariableExtractor(Host.Dd("/Pool/V/" + variable));
            }
            host.Extract();
            return host.Service.MappingTables.Single().Value;
        }

        [Fact]
        public void GeneratedVariablesAndSymbolsMakeTheVariableDescription()
        {
            // Variables with Keywords VALUE or STRUCTURE are expected as characteristics and the
            // rest as measurements. 'bad' has a type path that names no typedef.
            var host = new Host(
                "<Pool Name='Pool'><Unit Name='m'/><Scaling Name='Sc' LSB='0.5' Offset='1' Format='%5.1' UnitRef='/Pool/m'/>"
                + "<Typedef Name='U8' BaseType='CHAR' AddressMode='DIR'/><Typedef Name='St' BaseType='STRUCTURE'/><Typedef Name='' BaseType='CHAR'/><Typedef Name='U8s' BaseType='DSC_BT_UINT8'/>"
                + "<Typedef Name='S_t' BaseType='DSC_BT_STRUCT'><Variable Name='s' Type='/Pool/S_t'><Components Name='C'><Variable Name='a' Type='/Pool/U8s'/><Variable Name='b' Type='/Pool/U8s'/></Components></Variable></Typedef>"
                + "<Group Name='V'><Variable Name='m1' Type='/Pool/U8' Scaling='/Pool/Sc' Min='0' Max='10' ExtendedMin='-1' ExtendedMax='11' ByteOrder='_MOTOROLA_BYTE_ORDER'/>"
                + "<Variable Name='s.a' Type='/Pool/U8'/><Variable Name='c1' Type='/Pool/U8' Keywords='VALUE'/><Variable Name='c2' Type='/Pool/St' Keywords='STRUCTURE'/><Variable Name='bad' Type='/Pool/'/></Group>"
                + "<Group Name='Variables'><Group Name='RTE'><Group Name='ASAP2'><VariableGroup Name='Groups'>"
                + "<VariableGroup Name='FUNCTION'><VariableGroup Name='F1'><VariableGroup Name='OUT_MEASUREMENT' VariableRef='/Pool/V/m1'/></VariableGroup></VariableGroup>"
                + "<VariableGroup Name='GROUP'><VariableGroup Name='G1' VariableRef='/Pool/V/c2'><VariableGroup Name='REF_CHARACTERISTIC' VariableRef='/Pool/V/c1'/>"
                + "<VariableGroup Name='OUT_MEASUREMENT' VariableRef='/Pool/V/s.a'/></VariableGroup></VariableGroup></VariableGroup></Group></Group></Group></Pool>",
                Ecu);
            // The struct member a inside S_t is registered as a generated symbol, and it supplies
            // the type information checked for variable s.a.
            host.Part.AddGeneratedSymbolExtractor(Host.Dd("/Pool/S_t/s/C/a"));

            var description = Extract(host, "m1", "s.a", "c1", "c2", "bad");

            // Only U8 and St, the typedefs of extracted variables, are expected. CHAR with DIR
            // becomes uLong8 Direct and STRUCTURE becomes Undefined RecordLayout, while U8s and
            // the unnamed typedef are absent.
            Assert.Equal(new[] { "U8 uLong8 Direct", "St Undefined RecordLayout" }, description.Typedefs.Select(t => t.Name + " " + t.BaseType + " " + t.AddressMode));
            var scaling = description.Scalings.Single();
            // The scaling unit is the name of the referenced Unit, and LSB and Offset are parsed
            // as doubles.
            Assert.Equal(new object[] { "Sc", 0.5, 1.0, "m", "%5.1" }, new object[] { scaling.Name, scaling.LSB, scaling.Offset, scaling.Unit, scaling.Format });
            // 'bad' is missing from the list, so a variable whose type cannot be resolved is
            // dropped instead of failing the run.
            Assert.Equal(
                new[] { "m1 Measurement U8", "s.a Measurement U8", "c1 Characteristic U8", "c2 Characteristic St" },
                description.Variables.Select(v => v.Name + " " + v.Kind + " " + v.Typedef.Name));
            var m1 = description.Variables.First();
            // ExtendedMin and ExtendedMax become the hard limits Min and Max (-1 and 11), while
            // Min and Max become the weak limits (0 and 10). _MOTOROLA_BYTE_ORDER maps to most
            // significant byte first.
            Assert.Equal(new object[] { scaling, -1.0, 11.0, 0.0, 10.0, VDByteOrderConstants.MostSignificantByteFirst },
                new object[] { m1.Scaling, m1.LimitInfo.Min, m1.LimitInfo.Max, m1.LimitInfo.MinWeak, m1.LimitInfo.MaxWeak, m1.ByteOrder });
            // For s.a the type information is an XML tree rooted at the struct symbol s. In it,
            // the Typedef for member a is marked and named by its full path s.a.
            XmlDocument typeInformation = description.Variables.ElementAt(1).TypeInformation;
            Assert.Equal("s", typeInformation.DocumentElement.GetAttribute("SymbolName"));
            Assert.Equal(new[] { "s.a" }, typeInformation.SelectNodes("//Typedef[@Mark]").Cast<XmlElement>().Select(e => e.GetAttribute("SymbolName")));
            // Two 'was not extracted' messages in total are expected, for the empty name or for
            // 'bad'.
            Assert.Equal(2, Host.Messages().Count(m => m.StartsWith("'' was not extracted") || m.StartsWith("'bad' was not extracted")));

            var root = description.RootNode;
            // ASAP2 groups below FUNCTION become Function groups and those below GROUP become
            // Group groups. All are listed directly under a root named RteSwc.
            Assert.Equal(new[] { "RteSwc Group", "F1 Function", "G1 Group" }, new[] { root }.Concat(root.SubGroups).Select(g => g.Name + " " + g.Type));
            Assert.Equal(new[] { "m1 Output" }, root.SubGroups.First().Variables.Select(r => r.Variable.Name + " " + r.Classification));
            // Inside a GROUP, the group's own VariableRef and its OUT_MEASUREMENT entries are
            // classified Auto, and REF_CHARACTERISTIC is classified Reference. Under a function,
            // OUT_MEASUREMENT gives Output instead.
            Assert.Equal(new[] { "c2 Auto", "c1 Reference", "s.a Auto" }, root.SubGroups.Last().Variables.Select(r => r.Variable.Name + " " + r.Classification));
            // The variable keeps a back link to the very group instance that references it.
            Assert.Same(root.SubGroups.First(), m1.ReferencingBlockGroups.Single());
        }

        [Fact]
        public void UniqueNamesKeepAFreeProposalElseNumberThePrefix()
        {
            var variables = new Variables();
            // A free proposal is returned unchanged, and an empty proposal falls back to the bare
            // prefix.
            Assert.Equal("v", GeneratedVariableExtractor.CreateUniqueVariableName("Variable", "v", variables));
            Assert.Equal("Variable", GeneratedVariableExtractor.CreateUniqueVariableName("Variable", "", variables));
            variables.Add(new VariableClass { Name = "v" });
            // Once the proposal is taken, the prefix gets a number, starting at Variable0 when no
            // numbered name exists yet.
            Assert.Equal("Variable0", GeneratedVariableExtractor.CreateUniqueVariableName("Variable", "v", variables));
            variables.Add(new VariableClass { Name = "Variable" });
            variables.Add(new VariableClass { Name = "Variable4" });
            // With Variable4 present the result is Variable5 even though Variable0 is free, so
            // numbering continues after the existing number instead of filling the gap.
            Assert.Equal("Variable5", GeneratedVariableExtractor.CreateUniqueVariableName("Variable", "Variable", variables));
        }

        [Fact]
        public void ScalingFormatIsItsOwnElseTheVariablesCommonOneElseComputedFromLsbAndBaseTypes()
        {
            // Own defines its own format, and Common is shared by two variables with the same
            // format. Computed has only LSB and offset, and Mixed is shared by variables with
            // different formats.
            var host = new Host(
                "<Pool Name='Pool'><Typedef Name='U8' BaseType='CHAR'/><Scaling Name='Own' Format='%4.1'/><Scaling Name='Common'/><Scaling Name='Computed' LSB='0.25' Offset='-40'/><Scaling Name='Mixed'/>"
                + "<Group Name='V'><Variable Name='own' Type='/Pool/U8' Scaling='/Pool/Own' Format='%9.9'/>"
                + "<Variable Name='common1' Type='/Pool/U8' Scaling='/Pool/Common' Format='%7.3'/><Variable Name='common2' Type='/Pool/U8' Scaling='/Pool/Common' Format='%7.3'/>"
                + "<Variable Name='computed' Type='/Pool/U8' Scaling='/Pool/Computed'/>"
                + "<Variable Name='mixed1' Type='/Pool/U8' Scaling='/Pool/Mixed' Format='%1.0'/><Variable Name='mixed2' Type='/Pool/U8' Scaling='/Pool/Mixed' Format='%2.0'/></Group></Pool>",
                Ecu);

            var description = Extract(host, "own", "common1", "common2", "computed", "mixed1", "mixed2");

            // A scaling's own format wins over the variable's %9.9, and a format common to all its
            // variables comes next. When variables disagree, as for Mixed, a format is computed
            // instead: %6.2 for LSB 0.25 and offset -40, and %3.0 for Mixed, which has neither.
            Assert.Equal(new[] { "Own %4.1", "Common %7.3", "Computed %6.2", "Mixed %3.0" }, description.Scalings.Select(s => s.Name + " " + s.Format));
        }
    }
}
