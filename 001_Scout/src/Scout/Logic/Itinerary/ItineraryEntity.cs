/*
 * Describes one saved route point, stored as a row of the SQLite table Itinerary and written to
 * JSON under the names in its JsonProperty attributes. Id and TourId are left out of the JSON, so
 * exported points carry only the itinerary id, time and coordinates.
 */
using Newtonsoft.Json;
using SQLite;
using System;

namespace Scout.Logic.Itinerary
{
    [Table("Itinerary")]
    public class ItineraryEntity
    {
        /// <summary>
        /// Pointage's identifier 
        /// </summary>
        [PrimaryKey, Unique, JsonIgnore]
        public String Id { get; set; }

        /// <summary>
        /// "Lot de données" id
        /// </summary>
        [JsonProperty(PropertyName = "IdentifiantItineraire")]
        public String ItineraryId { get; set; }

        /// <summary>
        /// Visite id
        /// </summary>
        [JsonIgnore]
        public String TourId { get; set; }

        [JsonProperty(PropertyName = "Horodatage")]
        public DateTime CreatedDate { get; set; }

        [JsonProperty(PropertyName = "Latitude")]
        public double Latitude { get; set; }

        [JsonProperty(PropertyName = "Longitude")]
        public double Longitude { get; set; }

        public ItineraryEntity()
        {
        }
    }
}
