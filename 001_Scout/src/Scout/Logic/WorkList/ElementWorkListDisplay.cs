/*
 * Holds one work-list entry for display and notifies bindings when its value text or checked state
 * is set.
 */
using System.ComponentModel;

namespace Scout.Logic.WorkList
{
    public class ElementWorkListDisplay : INotifyPropertyChanged
    {
        /// <summary>
        /// Label raises no notification, so later changes stay unseen by bindings.
        /// </summary>
        public string Label { get; set; }
        private string _labelValeur;
        public string LabelValeur {
            get { return _labelValeur; }
            set {
                _labelValeur = value;
                // Fires on every assignment, even an unchanged value.
                PropertyChanged(this, new PropertyChangedEventArgs(nameof(LabelValeur)));
            }
        }
        private bool _isChecked;
        public bool IsChecked { get { return _isChecked; }
            set {
                _isChecked = value;
                PropertyChanged(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            } }
        public string IdElementWorkList { get; set; }
        public bool HasSubItems { get; set; }

        /// <summary>
        /// The empty default handler keeps the event non-null, so setters invoke it without a null
        /// check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        public ElementWorkListDisplay(string label, bool isChecked, string idElementWorkList, bool hasSubItems, string labelValeur)
        {
            Label = label;
            LabelValeur = labelValeur;
            IsChecked = isChecked;
            IdElementWorkList = idElementWorkList;
            HasSubItems = hasSubItems;
        }
    }
}
