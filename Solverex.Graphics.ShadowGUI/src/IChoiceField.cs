namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>
    /// A field offering a list of choices of which one is selected.
    /// </summary>
    public interface IChoiceField
    {
        /// <summary>
        /// Valid indices for ChoiceText and SelectedIndex run from zero to ChoiceCount minus one.
        /// </summary>
        int ChoiceCount { get; }

        string ChoiceText(int index);

        int SelectedIndex { get; set; }
    }
}
