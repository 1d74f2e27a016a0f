/*
 * Checks that a started extractor component, once its required port is connected to a host port
 * offering a variable description service and ConnectRequired has run, hands out a part that holds
 * that same service instance.
 */
using torneTec.SystemDesk.ComponentFoundation;
using torneTec.SystemDesk.Components;
using torneTec.SystemDesk.Components.DDExtractor;
using torneTec.SystemDesk.Components.DDExtractor.Internal;
using torneTec.SystemDesk.Components.VariableDescriptionServices.ExportedTypes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DDExtractor.Tests
{
    public class ComponentTests
    {
        [Fact]
        public void StartedComponentProvidesItsPartWithTheConnectedService()
        {
            var component = new DDExtractorComponent();
            component.Initialize();
            var hostPort = new MultiPort("ppSystemModellerServices");
            var service = new VariableDescriptionService();
            hostPort.AddService(typeof(IVariableDescriptionServices), service);
            component.RpSystemModellerServices.Connect(hostPort);
            component.ConnectRequired();

            // Assert.IsType checks that the provided service is exactly the part type and returns
            // it already cast, so the next assertion can read the part's field.
            var part = Assert.IsType<DDExtractorPart>(component.PpDDExtractor.GetService(typeof(IDDExtractor)));
            Assert.Same(service, part.RpVariableDescriptionServices);
        }
    }
}
