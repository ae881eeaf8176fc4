/*
 * Stores one value per element, keyed by IdElement, with a link to its parent element.
 */
using SQLite;

namespace Scout.Logic.WorkList
{
    [Table("ValueElementWorkListEntity")]
    public class ValueElementWorkListEntity
    {
        [PrimaryKey, Unique]
        public string IdElement { get; set; }
        public string IdElementParent { get; set; }
        public string Value { get; set; }
    }
}
