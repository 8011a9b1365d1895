/*
 * Holds one element's fixed fields as strings, plus a case-insensitive map of user-defined column
 * values. Reads of a missing custom column return "" instead of throwing. ModelNode keeps the
 * Navisworks model item the row refers to.
 */
using System;
using System.Collections.Generic;
using Autodesk.Navisworks.Api;
namespace SelsaVel.Navisworks.MELSALIX.DataManager
{
    internal sealed class DataManagerRow
    {
        public string ElementId { get; set; }
        public string Discipline { get; set; }
        public string Tag { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public string Area { get; set; }
        public string SystemName { get; set; }
        public string Material { get; set; }
        public string SourceFile { get; set; }
        public string ModelPath { get; set; }
        /// <summary>
        /// Falls back to Name only when Tag is null, empty or whitespace, and gives "" when both
        /// are missing; Tag "  " with Name "Pump" yields "Pump".
        /// </summary>
        public string TagOrName { get { return string.IsNullOrWhiteSpace(Tag) ? Name ?? "" : Tag; } }
        /// <summary>
        /// OrdinalIgnoreCase makes "Status" and "status" the same column, so the indexer and direct
        /// lookups agree regardless of casing.
        /// </summary>
        public readonly Dictionary<string, string> Custom = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal ModelItem ModelNode { get; set; }
        /// <summary>
        /// The setter stores null as "", so custom values are never null.
        /// </summary>
        public string this[string column]
        {
            get { string value; return Custom.TryGetValue(column, out value) ? value : ""; }
            set { Custom[column] = value ?? ""; }
        }
    }
}
