namespace BelsaTra.GarmeRix
{
    /// <summary>
    /// Height of a WPFListBox row, read by the item template.
    /// </summary>
    public enum ESizeOfListItem
    {
        OneLine,
        TwoLine
    }
}
