/*
 * Defines a work list header as a SQLite row in the WorkList table, and as a JSON form that also
 * carries the list's elements; WorkListManager converts between the two.
 */
using System;
using Newtonsoft.Json;
using SQLite;
using System.Collections.Generic;

namespace Scout.Logic.WorkList
{
    [Table("WorkList")]
    public class WorkListEntity
    {
        [PrimaryKey, Unique]
        public string Id { get; set; }

        public string Author { get; set; }
        /// <summary>
        /// Unique index, so inserting a second work list with the same name fails in SQLite.
        /// </summary>
        [Unique]
        public string Name { get; set; }
        public DateTime CreatedDate { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Any string conversion of a work list yields its name, which is null when unset.
        /// </summary>
        public override string ToString() {
            return Name;
        }
    }

    public class WorkListJSON
    {
        [JsonProperty(PropertyName = "Id")]
        public String Id { get; set; }
        [JsonProperty(PropertyName = "Auteur")]
        public String Author { get; set; }
        [JsonProperty(PropertyName = "NomListe")]
        public String Name { get; set; }
        [JsonProperty(PropertyName = "DateCreation")]
        public DateTime CreatedDate { get; set; }
        [JsonProperty(PropertyName = "Description")]
        public String Description { get; set; }
        [JsonProperty(PropertyName = "ListeElementWorkList")]
        public List<ElementWorkListJSON> ListeElementWorkList { get; set; }

        public WorkListJSON()
        {
            ListeElementWorkList = new List<ElementWorkListJSON>();
        }
    }
}
