/*
 * Describes a work list element in two shapes: a flat SQLite row linked to its work list by
 * IdWorkList and to its parent by IdParent, and a JSON form in which children nest inside their
 * parent's ListeSousElements instead of naming it.
 */
using System;
using Newtonsoft.Json;
using SQLite;
using System.Collections.Generic;

namespace Scout.Logic.WorkList
{
    [Table("ElementWorkListEntity")]
    public class ElementWorkListEntity
    {
        public string IdWorkList { get; set; }
        [PrimaryKey, Unique]
        public string Id { get; set; }
        public string IdParent { get; set; }
        public string Label { get; set; }
        public TypeElementWorkList Type { get; set; }
        public Boolean HasChildren { get; set; }
        /// <summary>
        /// Sibling order; WorkListManager sorts loaded elements ascending by this value.
        /// </summary>
        public int Position { get; set; }

        public ElementWorkListEntity()
        {
        }
    }

    public class ElementWorkListJSON
    {
        [JsonProperty(PropertyName = "Id")]
        public String IdElement { get; set; }
        [JsonProperty(PropertyName = "Label")]
        public String Label { get; set; }
        [JsonProperty(PropertyName = "Type")]
        public TypeElementWorkList Type { get; set; }
        [JsonProperty(PropertyName = "Position")]
        public int Position { get; set; }
        [JsonProperty(PropertyName = "ListeSousElements")]
        public List<ElementWorkListJSON> ListeSousElements { get; set; }

        /// <summary>
        /// An empty child list, not null, is serialized for elements with no children.
        /// </summary>
        public ElementWorkListJSON()
        {
            ListeSousElements = new List<ElementWorkListJSON>();
        }
    }
}
