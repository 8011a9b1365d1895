/*
 * Holds one status definition: id, name, status text and a ColorHex string.
 */
namespace SelsaVel.Navisworks.MELSALIX.DataManager
{
    internal sealed class DataStatusRow
    {
        public string StatusId { get; set; }
        public string Name { get; set; }
        public string StatusText { get; set; }
        public string ColorHex { get; set; }
    }
}
