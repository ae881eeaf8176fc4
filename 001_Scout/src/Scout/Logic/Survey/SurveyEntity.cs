/*
 * Defines a survey in two shapes. SurveyEntity is the SQLite row in the Survey table and also
 * serializes to JSON under the property names given in its attributes. SurveyJSON carries the same
 * fields without the tour link, plus a list of SurveyWorkListEntity items. The two classes share
 * no base type, so a field added to one has to be added to the other by hand for both shapes to
 * carry it.
 */
using System;
using Newtonsoft.Json;
using SQLite;
using System.Collections.Generic;

namespace Scout.Logic.Survey {
    [Table("Survey")]
    public class SurveyEntity {
        [PrimaryKey, Unique]
        [JsonProperty(PropertyName = "IdentifiantReleveGuid")]
        public String Id { get; set; }
        /// <summary>
        /// Excluded from JSON, so the link to the owning tour exists only in the local database
        /// row.
        /// </summary>
        [JsonIgnore]
        public String TourId { get; set; }
        [JsonProperty(PropertyName = "Horodatage")]
        public DateTime CreatedDate { get; set; }
        [JsonProperty(PropertyName = "NomFichierPhoto")]
        public String PhotoFileName { get; set; }
        [JsonProperty(PropertyName = "CommentaireTexte")]
        public String Comment { get; set; }
        [JsonProperty(PropertyName = "NomFichierAudio")]
        public String AudioFileName { get; set; }
        /// <summary>
        /// Nullable, so a survey taken without a position can store null rather than zero for
        /// latitude, longitude, altitude and direction.
        /// </summary>
        [JsonProperty(PropertyName = "Latitude")]
        public Double? Latitude { get; set; }
        [JsonProperty(PropertyName = "Longitude")]
        public Double? Longitude { get; set; }
        [JsonProperty(PropertyName = "Altitude")]
        public Double? Altitude { get; set; }
        [JsonProperty(PropertyName = "Azimuth")]
        public Double? Direction { get; set; }
        [JsonProperty(PropertyName = "NumeroReleve")]
        public int Index { get; set; }
    }

    public class SurveyJSON
    {
        [JsonProperty(PropertyName = "IdentifiantReleveGuid")]
        public String Id { get; set; }
        [JsonProperty(PropertyName = "Horodatage")]
        public DateTime CreatedDate { get; set; }
        [JsonProperty(PropertyName = "NomFichierPhoto")]
        public String PhotoFileName { get; set; }
        [JsonProperty(PropertyName = "CommentaireTexte")]
        public String Comment { get; set; }
        [JsonProperty(PropertyName = "NomFichierAudio")]
        public String AudioFileName { get; set; }
        [JsonProperty(PropertyName = "Latitude")]
        public Double? Latitude { get; set; }
        [JsonProperty(PropertyName = "Longitude")]
        public Double? Longitude { get; set; }
        [JsonProperty(PropertyName = "Altitude")]
        public Double? Altitude { get; set; }
        [JsonProperty(PropertyName = "Azimuth")]
        public Double? Direction { get; set; }
        [JsonProperty(PropertyName = "NumeroReleve")]
        public int Index { get; set; }
        [JsonProperty(PropertyName = "ListeElementsMetierReleve")]
        public List<SurveyWorkListEntity> ListeSurveyWorkList { get; set; }

        /// <summary>
        /// Starts the list empty, so items can be added straight away and an empty array, not null,
        /// is serialized when there are none.
        /// </summary>
        public SurveyJSON()
        {
            ListeSurveyWorkList = new List<SurveyWorkListEntity>();
        }
    }
}
