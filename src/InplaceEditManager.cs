namespace BelsaTra.GarmeRix
{
    public static class InplaceEditManager
    {
        /// <summary>
        /// A list item whose child can be edited in place; it is told when editing starts and ends.
        /// </summary>
        public interface ListBoxItemEditableContainer
        {
            void childEntersInEditMode(bool edit);
        }
    }
}
