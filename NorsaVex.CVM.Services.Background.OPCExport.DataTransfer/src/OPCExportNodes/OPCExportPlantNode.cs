using System.Xml.Serialization;

namespace NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes
{
    /// <summary>
    /// Root of a plant's tree. StructureId identifies the plant structure; value messages name it.
    /// </summary>
    [XmlRoot("Plant")]
    public class OPCExportPlantNode : OPCExportBaseNode
    {
        [XmlAttribute] public ulong StructureId { get; set; }

        /// <summary>
        /// Restores the parent links of a received tree.
        /// </summary>
        public void Initialize()
        {
            linkChildren();
        }
    }
}
