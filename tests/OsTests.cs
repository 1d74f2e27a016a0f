/*
 * Tests how Extract writes DD OS objects into the Os and Rte modules: events attached to their
 * tasks, counters with their parameters and the Rte's counter reference. It also tests how an
 * unknown DD object and an OS module definition without a wrapper are reported. Each test
 * registers extractors by DD ID on the part, runs Extract, and then reads the result through Host.
 */
using System.Linq;
using torneTec.SystemDesk.Components.DDExtractor.Exceptions;
using Xunit;

namespace DDExtractor.Tests
{
    public class OsTests
    {
        /// <summary>
        /// Two tasks in a group, which the events below reference as /P/Os/Tasks/T1 and
        /// /P/Os/Tasks/T2.
        /// </summary>
        private const string Tasks = "<Group Name='Tasks'><Task Name='T1'/><Task Name='T2'/></Group>";

        [Fact]
        public void EventsReachTheirTasksAndStaleRteEventsGo()
        {
            // T1 starts with references to Rte_Old, an Rte_-prefixed event with no DD counterpart,
            // and to App, which has no such prefix. The test expects Rte_Old to be removed and App
            // to stay.
            var host = new Host(
                "<Pool Name='P'><RTOS Name='Os'>" + Tasks + "<Event Name='Rte_E1' TaskRef='/P/Os/Tasks/T1' Description='d1'/>"
                + "<Event Name='Rte_E2' TaskRef='/P/Os/Tasks/T2'/></RTOS></Pool>",
                "<EcuConfiguration><Module Name='Os' Definition='/A/Os'>"
                + "<Container Name='T1' Definition='OsTask'><Reference Definition='OsTaskEventRef' Value='/Os/Rte_Old'/><Reference Definition='OsTaskEventRef' Value='/Os/App'/></Container>"
                + "<Container Name='T2' Definition='OsTask'/><Container Name='Rte_Old' Definition='OsEvent'/><Container Name='App' Definition='OsEvent'/></Module>"
                + "<Module Name='Rte' Definition='/A/Rte'/></EcuConfiguration>");
            host.Part.AddOsEventExtractor(Host.Dd("/P/Os/Rte_E1"));
            host.Part.AddOsEventExtractor(Host.Dd("/P/Os/Rte_E2"));

            host.Extract();

            Assert.Equal("d1", host.Param("/Os/Rte_E1", "Description"));
            // App keeps its place ahead of the new event, and the reference to the removed Rte_Old
            // is gone too.
            Assert.Equal(new[] { "/Os/App", "/Os/Rte_E1" }, host.Refs("/Os/T1", "OsTaskEventRef"));
            Assert.Equal(new[] { "/Os/Rte_E2" }, host.Refs("/Os/T2", "OsTaskEventRef"));
            Assert.Null(host.Container("/Os/Rte_Old"));
            Assert.NotNull(host.Container("/Os/App"));
        }

        [Fact]
        public void CountersReachTheOsAndRteConfiguration()
        {
            var host = new Host(
                "<Pool Name='P'><RTOS Name='Os'><Counter Name='Rte_Sw' MaxAllowedValue='255' MinCycle='1' TicksPerBase='2' TickDuration='0.01' SystemTimer='false'/>"
                + "<Counter Name='Rte_Timer' Description='timer' MaxAllowedValue='65535' MinCycle='3' TicksPerBase='10' TickDuration='0.001' SystemTimer='true'/></RTOS></Pool>",
                "<EcuConfiguration><Module Name='Os' Definition='/A/Os'><Container Name='Rte_Old' Definition='OsCounter'/></Module>"
                + "<Module Name='Rte' Definition='/A/Rte'/></EcuConfiguration>");
            host.Part.AddOsCounterExtractor(Host.Dd("/P/Os/Rte_Sw"));
            host.Part.AddOsCounterExtractor(Host.Dd("/P/Os/Rte_Timer"));

            host.Extract();

            // Rte_Sw has SystemTimer='false' and becomes a Software counter. Rte_Timer has
            // SystemTimer='true' and becomes Hardware, with each DD attribute copied as text.
            Assert.Equal("Software", host.Param("/Os/Rte_Sw", "OsCounterType"));
            Assert.Equal(
                new[] { "timer", "65535", "3", "10", "0.001", "Hardware" },
                new[] { "Description", "OsCounterMaxAllowedValue", "OsCounterMinCycle", "OsCounterTicksPerBase", "OsSecondsPerTick", "OsCounterType" }
                    .Select(p => host.Param("/Os/Rte_Timer", p)));
            // Only the SystemTimer='true' counter is expected in RteOsInteraction, together with
            // its tick duration.
            Assert.Equal(new[] { "/Os/Rte_Timer" }, host.Refs("/Rte/RteOsInteraction", "RteOsCounterRef"));
            Assert.Equal("0.001", host.Param("/Rte/RteOsInteraction", "RteOsCounterSecondsPerTicks"));
            // Rte_Old, an Rte_ counter that is not in the DD, is removed.
            Assert.Null(host.Container("/Os/Rte_Old"));
        }

        [Fact]
        public void UnknownDDObjectIsReportedAndThrown()
        {
            const string Ecu = "<EcuConfiguration><Module Name='Os' Definition='/A/Os'/><Module Name='Rte' Definition='/A/Rte'/></EcuConfiguration>";
            var host = new Host("<Pool Name='P'/>", Ecu);
            // The pool is empty, so no DD object has this ID.
            host.Part.AddOsEventExtractor(4711);

            // The failure is both thrown and submitted as a message, and the next lines check the
            // message's full text.
            var exception = Assert.Throws<DDObjectNotFoundException>(() => host.Extract());

            Assert.Contains("4711", exception.Message);
            Assert.Equal(new[] { "The DD object with the ID 4711 was not found in the Data Dictionary." }, Host.Messages());

            // A counter extractor whose ID names an object of another kind
            host = new Host("<Pool Name='P'><Alarm Name='A'/></Pool>", Ecu);
            uint alarm = Host.Dd("/P/A");
            // This ID exists but names an alarm, so a counter extractor is expected to report it
            // exactly like a missing ID.
            host.Part.AddOsCounterExtractor(alarm);

            Assert.Throws<DDObjectNotFoundException>(() => host.Extract());

            // Exactly one message, because the new Host cleared the one left by the first half of
            // the test.
            Assert.Equal(new[] { "The DD object with the ID " + alarm + " was not found in the Data Dictionary." }, Host.Messages());
        }

        [Fact]
        public void UnsupportedOsConfigurationIsReportedAndNothingIsExtracted()
        {
            var host = new Host(
                "<Pool Name='P'><RTOS Name='Os'><Counter Name='Rte_C'/></RTOS></Pool>",
                "<EcuConfiguration><Module Name='Os' Definition='/Vendor/OsX'/><Module Name='Rte' Definition='/A/Rte'/></EcuConfiguration>");
            host.Part.AddOsCounterExtractor(Host.Dd("/P/Os/Rte_C"));

            // Extract does not throw here. It submits a message naming the Os module and leaves
            // the Rte module with no containers and no module description.
            host.Extract();

            Assert.Contains(Host.Messages(), m => m.StartsWith("The OS configuration 'Os' ") && m.EndsWith(" is not supported: no wrapper exists for its module definition."));
            Assert.Empty(host.Module("Rte").Container);
            Assert.Null(host.Module("Rte").ModuleDescription);
        }
    }
}
