/*
 * Checks that OS resource and alarm extraction turns pool model elements into containers of the Os
 * module in the ECU configuration. Each test builds a Host from a pool XML and an ECU
 * configuration XML. It then registers extractors for chosen elements, runs Host.Extract, and
 * reads back parameters, references and containers by path. The resource test also requires that a
 * second identical run leaves the result unchanged. Both tests expect stale Rte_ prefixed
 * containers to be gone after extraction.
 */
using System.Linq;
using Xunit;

namespace DDExtractor.Tests
{
    public class ResourceAlarmTests
    {
        /// <summary>
        /// Task T1 reaches two resources through its protection mechanisms, and one of them links
        /// to a third resource. T2 reaches a spinlock, and Rte_NoLink is a plain resource without a
        /// link.
        /// </summary>
        [Fact]
        public void ResourcesGetTheirPropertyLinksAndTaskReferencesOnceEvenOnASecondRun()
        {
            // The configuration starts with a stale resource Rte_Old, which T1 references, and an
            // Rte_Mutex whose property is LINKED. The asserts show that both are replaced.
            var host = new Host(
                "<Pool Name='P'><RTOS Name='Os'><Group Name='Tasks'>"
                + "<Task Name='T1'><Group Name='ProtectionMechanisms' ProtectionMechanismRef='/P/Os/PMs/PmMutex' ProtectionMechanismRef1='/P/Os/PMs/PmLinked'/></Task>"
                + "<Task Name='T2'><Group Name='ProtectionMechanisms' ProtectionMechanismRef='/P/Os/PMs/PmSpin'/></Task></Group>"
                + "<Group Name='PMs'><ProtectionMechanism Name='PmMutex' ResourceRef='/P/Os/Res/Rte_Mutex'/><ProtectionMechanism Name='PmLinked' ResourceRef='/P/Os/Res/Rte_Linked'/>"
                + "<ProtectionMechanism Name='PmSpin' ResourceRef='/P/Os/Res/Rte_Spin'/></Group>"
                + "<Group Name='Res'><Resource Name='Rte_Mutex' Kind='OS_RESOURCE_MUTEX' Description='m'/><Resource Name='Rte_Linked' Kind='OS_RESOURCE_RESOURCE' LinkedResourceRef='/P/Os/Res/Rte_Base'/>"
                + "<Resource Name='Rte_Base' Kind='OS_RESOURCE_MUTEX' Description='b'/><Resource Name='Rte_Spin' Kind='OS_RESOURCE_SPINLOCK'/>"
                + "<Resource Name='Rte_NoLink' Kind='OS_RESOURCE_RESOURCE'/></Group></RTOS></Pool>",
                "<EcuConfiguration><Module Name='Os' Definition='/A/Os'>"
                + "<Container Name='T1' Definition='OsTask'><Reference Definition='OsTaskResourceRef' Value='/Os/Rte_Old'/></Container><Container Name='T2' Definition='OsTask'/>"
                + "<Container Name='Rte_Old' Definition='OsResource'/>"
                + "<Container Name='Rte_Mutex' Definition='OsResource'><Parameter Definition='OsResourceProperty' Value='LINKED'/></Container></Module><Module Name='Rte' Definition='/A/Rte'/></EcuConfiguration>");

            // Registering and extracting twice must not duplicate references or containers. The
            // asserts compare whole arrays, so any repeated entry would fail them.
            for (int run = 0; run < 2; run++)
            {
                host.Part.AddOsResourceExtractor(Host.Dd("/P/Os/Res/Rte_Mutex"));
                host.Part.AddOsResourceExtractor(Host.Dd("/P/Os/Res/Rte_Linked"));
                host.Part.AddOsResourceExtractor(Host.Dd("/P/Os/Res/Rte_Spin"));
                host.Part.AddOsResourceExtractor(Host.Dd("/P/Os/Res/Rte_NoLink"));
                host.Extract();
            }

            // Kind OS_RESOURCE_MUTEX maps to STANDARD, overwriting the LINKED value already in the
            // configuration, and the pool description is copied.
            Assert.Equal(new[] { "STANDARD", "m" }, new[] { host.Param("/Os/Rte_Mutex", "OsResourceProperty"), host.Param("/Os/Rte_Mutex", "Description") });
            Assert.Equal("LINKED", host.Param("/Os/Rte_Linked", "OsResourceProperty"));
            // The link target Rte_Base is never registered itself, yet it is referenced here and
            // also gets its own container with its description.
            Assert.Equal(new[] { "/Os/Rte_Base" }, host.Refs("/Os/Rte_Linked", "OsResourceLinkedResourceRef"));
            Assert.Equal("b", host.Param("/Os/Rte_Base", "Description"));
            Assert.Equal("SPINLOCK", host.Param("/Os/Rte_Spin", "OsResourceProperty"));
            // OS_RESOURCE_RESOURCE yields LINKED even without a LinkedResourceRef, and in that
            // case no link reference is written.
            Assert.Equal("LINKED", host.Param("/Os/Rte_NoLink", "OsResourceProperty"));
            Assert.Empty(host.Refs("/Os/Rte_NoLink", "OsResourceLinkedResourceRef"));
            // Extraction must not leave any container with an empty name.
            Assert.DoesNotContain(host.Module("Os").Container, c => string.IsNullOrEmpty(c.Name));
            // T1's old reference to Rte_Old is replaced by the resources reached through its
            // protection mechanisms. They appear in mechanism order, with the link target Rte_Base
            // right after Rte_Linked.
            Assert.Equal(new[] { "/Os/Rte_Mutex", "/Os/Rte_Linked", "/Os/Rte_Base" }, host.Refs("/Os/T1", "OsTaskResourceRef"));
            Assert.Equal(new[] { "/Os/Rte_Spin" }, host.Refs("/Os/T2", "OsTaskResourceRef"));
            // The stale Rte_Old container, which no registered resource produced, is expected to
            // be removed.
            Assert.Null(host.Container("/Os/Rte_Old"));
        }

        /// <summary>
        /// Four alarms cover four cases: an autostarting task activation with a counter, a
        /// callback, a set event, and an activation of task T9, which has no OsTask container in
        /// the configuration.
        /// </summary>
        [Fact]
        public void AlarmsGetCounterAutostartAppModesAndAction()
        {
            // Of the two application modes, only M1 exists in the configuration beforehand, and
            // Rte_Old is a stale alarm.
            var host = new Host(
                "<Pool Name='P'><RTOS Name='Os'><Group Name='Tasks'><Task Name='T1'/><Task Name='T2'/><Task Name='T9'/></Group>"
                + "<Counter Name='C'/><Event Name='E'/><ApplicationMode Name='M1' Description='first'/><ApplicationMode Name='M2'/>"
                + "<Alarm Name='Rte_Act' Description='act' CounterRef='/P/Os/C'><AutoStart Name='AS_Run' Start='5' Cycle='50' ApplicationModeRef='/P/Os/M1' ApplicationModeRef1='/P/Os/M2'/>"
                + "<Action Name='A' ActionKind='OSAK_KIND_ACTIVATE_TASK' TaskRef='/P/Os/Tasks/T1'/></Alarm>"
                + "<Alarm Name='Rte_Cb'><Action Name='A' ActionKind='OSAK_KIND_CALLBACK' CallbackName='Cb'/></Alarm>"
                + "<Alarm Name='Rte_Set'><Action Name='A' ActionKind='OSAK_KIND_SET_EVENT' TaskRef='/P/Os/Tasks/T2' EventRef='/P/Os/E'/></Alarm>"
                + "<Alarm Name='Rte_NoTask'><Action Name='A' ActionKind='OSAK_KIND_ACTIVATE_TASK' TaskRef='/P/Os/Tasks/T9'/></Alarm></RTOS></Pool>",
                "<EcuConfiguration><Module Name='Os' Definition='/A/Os'><Container Name='T1' Definition='OsTask'/><Container Name='T2' Definition='OsTask'/>"
                + "<Container Name='C' Definition='OsCounter'/><Container Name='E' Definition='OsEvent'/><Container Name='M1' Definition='OsAppMode'/>"
                + "<Container Name='Rte_Old' Definition='OsAlarm'/></Module><Module Name='Rte' Definition='/A/Rte'/></EcuConfiguration>");
            foreach (string alarm in new[] { "Rte_Act", "Rte_Cb", "Rte_Set", "Rte_NoTask" })
            {
                host.Part.AddOsAlarmExtractor(Host.Dd("/P/Os/" + alarm));
            }

            host.Extract();

            Assert.Equal("act", host.Param("/Os/Rte_Act", "Description"));
            Assert.Equal(new[] { "/Os/C" }, host.Refs("/Os/Rte_Act", "OsAlarmCounterRef"));
            // AutoStart Start and Cycle become the alarm and cycle times of a subcontainer named
            // after the AutoStart element.
            Assert.Equal(new[] { "5", "50" }, new[] { host.Param("/Os/Rte_Act/AS_Run", "OsAlarmAlarmTime"), host.Param("/Os/Rte_Act/AS_Run", "OsAlarmCycleTime") });
            Assert.Equal(new[] { "/Os/M1", "/Os/M2" }, host.Refs("/Os/Rte_Act/AS_Run", "OsAlarmAppModeRef"));
            // The existing M1 container does not receive the pool description 'first', while the
            // missing M2 container is created.
            Assert.Null(host.Param("/Os/M1", "Description"));
            Assert.NotNull(host.Container("/Os/M2"));
            // Each action kind becomes a subcontainer of OsAlarmAction named after the chosen
            // case, here OsAlarmActivateTask for OSAK_KIND_ACTIVATE_TASK.
            Assert.Equal(new[] { "/Os/T1" }, host.Refs("/Os/Rte_Act/OsAlarmAction/OsAlarmActivateTask", "OsAlarmActivateTaskRef"));
            // The chosen case is also recorded by name in a ChoiceOsAlarmAction parameter on
            // OsAlarmAction.
            Assert.Equal("OsAlarmCallback", host.Param("/Os/Rte_Cb/OsAlarmAction", "ChoiceOsAlarmAction"));
            Assert.Equal("Cb", host.Param("/Os/Rte_Cb/OsAlarmAction/OsAlarmCallback", "OsAlarmCallbackName"));
            Assert.Equal(new[] { "/Os/T2" }, host.Refs("/Os/Rte_Set/OsAlarmAction/OsAlarmSetEvent", "OsAlarmSetEventTaskRef"));
            Assert.Equal(new[] { "/Os/E" }, host.Refs("/Os/Rte_Set/OsAlarmAction/OsAlarmSetEvent", "OsAlarmSetEventRef"));
            // T9 exists in the pool but has no container, so the activation reference stays empty.
            Assert.Empty(host.Refs("/Os/Rte_NoTask/OsAlarmAction/OsAlarmActivateTask", "OsAlarmActivateTaskRef"));
            // As with resources, the stale alarm container is expected to be removed.
            Assert.Null(host.Container("/Os/Rte_Old"));
        }
    }
}
