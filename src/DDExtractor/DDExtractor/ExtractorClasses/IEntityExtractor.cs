using torneTec.SystemDesk.Components.RteGenerationController.ExportedTypes;

namespace torneTec.SystemDesk.Components.DDExtractor
{
    /// <summary>
    /// This interface declares operations for entity extractors of DD objects.
    /// </summary>
    public interface IEntityExtractor
    {
        /// <summary>
        /// Gets and sets the owner.
        /// </summary>
        IDDExtractor Owner { get; set; }
        /// <summary>
        /// Gets and sets the DD ID.
        /// </summary>
        uint DDID { get; set; }
        /// <summary>
        /// Gets the entity.
        /// </summary>
        object RteViewEntity { get; }
        /// <summary>
        /// Extracts the read DD information to the associated RTE configuration.
        /// </summary>
        /// <param name="rteConfig">RTE configuration wrapper entity.</param>
        /// <param name="osConfig">Os configuration wrapper entity.</param>
        void Extract(IRte rteConfig, IOs osConfig);
    }
}
