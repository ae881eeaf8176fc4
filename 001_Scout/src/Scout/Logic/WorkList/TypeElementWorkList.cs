/*
 * Assigns six element kinds fixed values 0 to 5, so the default zero value is NonDefini.
 */
namespace Scout.Logic.WorkList {
    public enum TypeElementWorkList {
        NonDefini = 0,
        Categorie = 1,
        CheckBox = 2,
        RadioButton = 3,
        Number = 4,
        Text = 5
    }
}
