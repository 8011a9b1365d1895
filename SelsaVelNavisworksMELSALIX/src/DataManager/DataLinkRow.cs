/*
 * Carries one link record as five strings: link id, element id, element name, name, file path.
 */
namespace SelsaVel.Navisworks.MELSALIX.DataManager
{
    internal sealed class DataLinkRow
    {
        public string LinkId { get; set; }
        public string ElementId { get; set; }
        public string ElementName { get; set; }
        public string Name { get; set; }
        public string FilePath { get; set; }
    }
}
