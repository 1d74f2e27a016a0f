using torneTec.SystemDesk.Components.DDExtractor;
using torneTec.SystemDesk.Components.DDExtractor.Internal;
using torneTec.SystemDesk.ComponentFoundation;

namespace torneTec.SystemDesk.Components 
{
    /// <summary>
    /// <see cref="IDDExtractor">DDExtractor component</see>
    /// </summary>
    public class DDExtractorComponent : ComponentBase 
    {
        /// <summary>
        /// Include the part in this component.
        /// </summary>
        private DDExtractorPart ddExtractorPart;
        /// <summary>
        /// The DDExtractor multi-port.
        /// </summary>
        private MultiPort ppDDExtractor;
        /// <summary>
        /// The variable description services multi-port.
        /// </summary>
        private MultiPort rpSystemModellerServices;
        /// <summary>
        /// <see cref="torneTec.SystemDesk.ComponentFoundation.ComponentBase.ConnectProvidedInternal">See base class documentation.</see>
        /// </summary>
        protected override void ConnectProvidedInternal() 
        {
            // Connect the service port with the provided port delegate
            this.ppDDExtractor.AddService(typeof(IDDExtractor), this.ddExtractorPart);
        }
        /// <summary>
        /// <see cref="torneTec.SystemDesk.ComponentFoundation.ComponentBase.ConnectRequiredInternal">See base class documentation.</see>
        /// </summary>
        protected override void ConnectRequiredInternal() 
        {
            this.ddExtractorPart.RpVariableDescriptionServices =
                this.rpSystemModellerServices.GetService(typeof(IVariableDescriptionServices))
                    as IVariableDescriptionServices;
        }
        /// <summary>
        /// <see cref="torneTec.SystemDesk.ComponentFoundation.ComponentBase.CreateMultiPorts">See base class documentation.</see>
        /// </summary>
        protected override void CreateMultiPorts() 
        {
            this.ppDDExtractor = this.CreateMultiPort(
                "ppDDExtractor",
                GetType().Name,
                typeof(IDDExtractor));

            this.rpSystemModellerServices = this.CreateMultiPort(
                "rpSystemModellerServices",
                GetType().Name, 
                // Service port is of type ISystemModellerServices
                "ISystemModellerServices");
        }
        /// <summary>
        /// <see cref="torneTec.SystemDesk.ComponentFoundation.ComponentBase.CreateParts">See base class documentation.</see>
        /// </summary>
        protected override void CreateParts() 
        {
            this.ddExtractorPart =
                CreateIncludedComponentPart<DDExtractorPart>();
        }

        /// <summary>
        /// Gets the PpDDExtractor multiPort.
        /// </summary>
        public MultiPort PpDDExtractor
        {
            get { return this.ppDDExtractor; }
        }

        /// <summary>
        /// Gets the RpSystemModellerServices multiPort.
        /// </summary>
        public MultiPort RpSystemModellerServices
        {
            get { return this.rpSystemModellerServices; }
        }
    }
}
