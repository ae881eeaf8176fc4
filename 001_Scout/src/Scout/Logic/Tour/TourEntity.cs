/*
 * Holds a tour as a SQLite row in the Tour table and renders it as one semicolon-separated text
 * line.
 */
using System;
using Newtonsoft.Json;
using SQLite;

namespace Scout.Logic.Tour {
    [Table("Tour")]
    public class TourEntity {
        [PrimaryKey, Unique]
        public String Id { get; set; }
        public String Name { get; set; }
        public String Operator { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime UpdatedDate { get; set; }
        public String WorkListId { get; set; }

        public string ToCSV() {
            // Fields come out as Operator;Name;created;updated, with both dates written as
            // day/month/year hours:minutes:seconds.
            return string.Format("{0};{1};{2:dd/MM/yyyy HH:mm:ss};{3:dd/MM/yyyy HH:mm:ss}", Operator, Name, CreatedDate, UpdatedDate);
        }

    }
}
