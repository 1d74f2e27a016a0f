/*
 * Tests how DD protection mechanisms reach the Rte configuration. Exclusive areas and
 * inter-runnable variables get an implementation mechanism, an interrupt-blocking method and an OS
 * resource reference according to the mechanism's kind. The shared DD declares one OS resource and
 * six mechanisms, two of which point at that resource. Entity builds chains of named entities to
 * serve as protected elements. The last test drives the abstract extractor base directly, through
 * a subclass that records what it is told to set and a proxy owner that returns the host's ECU
 * configuration.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using torneTec.SystemDesk.Components.DDExtractor;
using torneTec.SystemDesk.Components.DDExtractor.Exceptions;
using torneTec.SystemDesk.Components.RteView.RteViewEntities;
using torneTec.SystemDesk.Entities.EcuConfigurations;
using torneTec.SystemDesk.Entities.EcuConfigurations.Core;
using torneTec.SystemDesk.Entities.EntityFoundation;
using Xunit;

namespace DDExtractor.Tests
{
    public class ProtectionTests
    {
        /// <summary>
        /// EaRes and IrvPcp refer to Res1; the other four mechanisms name no resource.
        /// </summary>
        private const string Dd =
            "<Pool Name='P'><RTOS Name='Os'><Group Name='Res'><Resource Name='Res1'/></Group>"
            + "<ProtectionMechanism Name='EaRes' Kind='OsResource_AR3' ResourceRef='/P/Os/Res/Res1'/><ProtectionMechanism Name='EaLock' Kind='OsIntLock_AR2'/>"
            + "<ProtectionMechanism Name='None' Kind='None'/><ProtectionMechanism Name='IrvPcp' Kind='PM_KIND_PCP' ResourceRef='/P/Os/Res/Res1'/>"
            + "<ProtectionMechanism Name='IrvInts' Kind='PM_KIND_INTERRUPTS'/><ProtectionMechanism Name='IrvOsRes' Kind='PM_KIND_OS_RESOURCE'/></RTOS></Pool>";

        /// <summary>
        /// Builds owners from left to right. For /C/IB/EaRes it returns EaRes, owned by IB, owned
        /// by C, whose path matches the ExclusiveAreaRef values in the ECU text. Trim keeps the
        /// leading and trailing slashes from producing empty names.
        /// </summary>
        private static INamedEntity Entity(string path)
        {
            NamedEntityValue entity = null;
            foreach (string name in path.Trim('/').Split('/'))
            {
                entity = new NamedEntityValue { Name = name, Owner = entity };
            }
            return entity;
        }

        [Fact]
        public void ExclusiveAreasGetTheOsResourceOfAnOsResourceMechanismOnly()
        {
            // EaLock starts with a resource reference. The test expects it to be removed, because
            // its mechanism is not of the OS-resource kind.
            var host = new Host(Dd,
                "<EcuConfiguration><Module Name='Os' Definition='/A/Os'><Container Name='Res1' Definition='OsResource'/></Module><Module Name='Rte' Definition='/A/Rte'>"
                + "<Container Name='I' Definition='SwComponentInstance'><Container Name='EaRes' Definition='ExclusiveAreaImplementation'><Reference Definition='ExclusiveAreaRef' Value='/C/IB/EaRes'/></Container>"
                + "<Container Name='EaLock' Definition='ExclusiveAreaImplementation'><Reference Definition='ExclusiveAreaRef' Value='/C/IB/EaLock'/>"
                + "<Reference Definition='RteExclusiveAreaOsResourceRef' Value='/Os/Res1'/></Container></Container></Module></EcuConfiguration>");
            host.Part.AddExclusiveAreaImplementationExtractor(Host.Dd("/P/Os/EaRes"), new RteExclusiveArea { SystemDeskEntity = Entity("/C/IB/EaRes") });
            host.Part.AddExclusiveAreaImplementationExtractor(Host.Dd("/P/Os/EaLock"), new RteExclusiveArea { SystemDeskEntity = Entity("/C/IB/EaLock") });

            host.Extract();

            Assert.Equal(new[] { "/Os/Res1" }, host.Refs("/Rte/I/EaRes", "RteExclusiveAreaOsResourceRef"));
            Assert.Empty(host.Refs("/Rte/I/EaLock", "RteExclusiveAreaOsResourceRef"));
        }

        [Fact]
        public void InterRunnableVariablesGetMechanismBlockingMethodAndResourceByKind()
        {
            var host = new Host(Dd,
                "<EcuConfiguration><Module Name='Os' Definition='/A/Os'><Container Name='Res1' Definition='OsResource'/></Module><Module Name='Rte' Definition='/A/Rte'>"
                + "<Container Name='I' Definition='SwComponentInstance'>"
                + "<Container Name='IrvPcp' Definition='RteInterrunableVariable'><Reference Definition='InterRunnableVariableRef' Value='/C/IB/IrvPcp'/></Container>"
                + "<Container Name='IrvInts' Definition='RteInterrunableVariable'><Reference Definition='InterRunnableVariableRef' Value='/C/IB/IrvInts'/><Parameter Definition='IrvImplMechanism' Value='Pcp'/></Container>"
                + "<Container Name='IrvOsRes' Definition='RteInterrunableVariable'><Reference Definition='InterRunnableVariableRef' Value='/C/IB/IrvOsRes'/>"
                + "<Parameter Definition='IrvImplMechanism' Value='Pcp'/><Parameter Definition='RteOsInterruptBlockingMethod' Value='OsIntLock'/><Reference Definition='RteIrvOsResourceRef' Value='/Os/Res1'/></Container></Container></Module></EcuConfiguration>");
            foreach (string irv in new[] { "IrvPcp", "IrvInts", "IrvOsRes" })
            {
                host.Part.AddIrvAccessExtractor(Host.Dd("/P/Os/" + irv), new RteIrvPort { SystemDeskEntity = Entity("/C/IB/" + irv) });
            }

            host.Extract();

            // IrvPcp gets Pcp and the resource. IrvInts, of PM_KIND_INTERRUPTS, changes from Pcp
            // to None with UninterruptibleMemoryAccesses. IrvOsRes, of PM_KIND_OS_RESOURCE but
            // with no DD resource, is set to None for both values and loses its resource
            // reference.
            Assert.Equal("Pcp", host.Param("/Rte/I/IrvPcp", "IrvImplMechanism"));
            Assert.Equal(new[] { "/Os/Res1" }, host.Refs("/Rte/I/IrvPcp", "RteIrvOsResourceRef"));
            Assert.Equal("None", host.Param("/Rte/I/IrvInts", "IrvImplMechanism"));
            Assert.Equal("UninterruptibleMemoryAccesses", host.Param("/Rte/I/IrvInts", "RteOsInterruptBlockingMethod"));
            Assert.Equal(new[] { "None", "None" }, new[] { host.Param("/Rte/I/IrvOsRes", "IrvImplMechanism"), host.Param("/Rte/I/IrvOsRes", "RteOsInterruptBlockingMethod") });
            Assert.Empty(host.Refs("/Rte/I/IrvOsRes", "RteIrvOsResourceRef"));
        }

        /// <summary>A caller's protection extractor: records what the base class asks it to set.</summary>
        private sealed class Protection : DDProtectionMechanismExtractorBase
        {
            /// <summary>
            /// Each setter call appends one entry, so a test can compare the whole sequence of
            /// calls in order.
            /// </summary>
            public readonly List<string> Set = new List<string>();

            /// <summary>
            /// containerPath is the ECU path of the container the base writes to, as the
            /// missing-container message shows. DDID selects the DD mechanism.
            /// </summary>
            public Protection(string containerPath, uint ddId)
                : base(containerPath, null, false)
            {
                DDID = ddId;
            }

            /// <summary>
            /// The base follows the reference with this definition name to find the protected
            /// entity. '/Os/Gone' resolves to nothing and raises
            /// ProtectedEntityNotAvailableException.
            /// </summary>
            protected override string DefRefForProtectedEntityRef => "ExclusiveAreaRef";

            protected override void SetImplMechanism(EcuConfigurationContainer rteConfigEntity, Enum implMechanism) => Set.Add(implMechanism.ToString());

            protected override void SetOsBlockingMethod(EcuConfigurationContainer rteConfigEntity, Enum blockingMethod) => Set.Add(blockingMethod.ToString());

            /// <summary>
            /// Records the resource container's name, which is how Res1 appears in the sequence.
            /// </summary>
            protected override void SetOsResourceRef(EcuConfigurationContainer rteConfigEntity, EcuConfigurationContainer osResource) => Set.Add(osResource.Name);
        }

        /// <summary>An owner that answers the ECU configuration.</summary>
        public class Owner : DispatchProxy
        {
            /// <summary>
            /// Set after Create through a cast. Invoke returns it for every call on the proxied
            /// interface, whatever the method or arguments.
            /// </summary>
            public EcuConfiguration Ecu;

            protected override object Invoke(MethodInfo targetMethod, object[] args) => Ecu;
        }

        [Fact]
        public void ProtectionMechanismBaseSetsByKindAndReportsMissingContainerOrProtectedEntity()
        {
            var host = new Host(Dd,
                "<EcuConfiguration><Module Name='Os' Definition='/A/Os'><Container Name='Res1' Definition='OsResource'/></Module><Module Name='Rte' Definition='/A/Rte'>"
                + "<Container Name='Ea' Definition='EaImpl'><Reference Definition='ExclusiveAreaRef' Value='/Os/Res1'/></Container>"
                + "<Container Name='Lost' Definition='EaImpl'><Reference Definition='ExclusiveAreaRef' Value='/Os/Gone'/></Container></Module></EcuConfiguration>");
            // DispatchProxy.Create returns an object that implements IDDExtractor and derives from
            // Owner, which is why the cast through object to Owner works.
            var owner = DispatchProxy.Create<IDDExtractor, Owner>();
            ((Owner)(object)owner).Ecu = host.Ecu;
            // Each run builds a fresh Protection, so each Set list holds only that run's calls.
            // Extract gets null for both of its arguments.
            Func<string, string, Protection> run = (path, mechanism) =>
            {
                var protection = new Protection(path, Host.Dd("/P/Os/" + mechanism)) { Owner = owner };
                protection.Extract(null, null);
                return protection;
            };

            // Kind None gives only GlobalInterruptLock. The EaLock mechanism gives OsBlocking and
            // then OsIntLock. The OS-resource mechanism gives OsResource and then the resource
            // Res1.
            Assert.Equal(new[] { "GlobalInterruptLock" }, run("/Rte/Ea", "None").Set);
            Assert.Equal(new[] { "OsBlocking", "OsIntLock" }, run("/Rte/Ea", "EaLock").Set);
            Assert.Equal(new[] { "OsResource", "Res1" }, run("/Rte/Ea", "EaRes").Set);

            // Both failures throw and also submit the messages checked below, in the order the
            // runs happened.
            Assert.Throws<WriteToEntityCopyException>(() => run("/Rte/Missing", "None"));
            Assert.Throws<ProtectedEntityNotAvailableException>(() => run("/Rte/Lost", "None"));
            Assert.Equal(
                new[] { "The ECU configuration container '/Rte/Missing' to write the protection mechanism to was not found.", "The protected entity of the exclusive area or inter-runnable variable is not available." },
                Host.Messages());
        }
    }
}
