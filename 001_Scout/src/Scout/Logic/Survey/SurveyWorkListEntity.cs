using Newtonsoft.Json;
using SQLite;
using System;

namespace Scout.Logic.Survey
{
    /// <summary>
    /// One row per survey answer. The answer is written out as an IdElement/Valeur pair, and the
    /// local Id and SurveyId stay out of the JSON.
    /// </summary>
    [Table("SurveyWorkList")]
    public class SurveyWorkListEntity
    {
        [PrimaryKey, JsonIgnore]
        public String Id { get; set; }

        /// <summary>
        /// Identifiant de la donnee pour serialiser les reponses en sortie d'ecriture
        /// [Lien Json, cle]["Lot de donnee"] 
        /// </summary>
        [JsonProperty(PropertyName = "IdElement")]
        public String IdElement { get; set; }

        /// <summary>
        /// Valeur de la donnee pour serialiser les reponses en sortie d'ecriture
        /// [Donnee]["Lot de donnee"] 
        /// </summary>
        [JsonProperty(PropertyName = "Valeur")]
        public String Valeur { get; set; }

        /// <summary>
        /// Constructeur
        /// </summary>
        public SurveyWorkListEntity()
        {
            // A fresh GUID string is the primary key, so callers need not assign one before
            // inserting.
            Id = Guid.NewGuid().ToString();
            // Starts as an empty string, not null, so an unanswered item serializes as "".
            Valeur = "";
        }

        [JsonIgnore]
        public string SurveyId { get; set; }
    }
}
