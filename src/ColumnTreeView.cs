/*
 * Tree view carrying a GridViewColumnCollection that is created on the first read of Columns and
 * reused after that, so the getter never returns null.
 */
using System.Windows;
using System.Windows.Controls;

namespace BelsaTra.GarmeRix
{
    public class ColumnTreeView : WPFTreeView 
    {
        GridViewColumnCollection _columns;
        public GridViewColumnCollection Columns
        {
            get
            { 
                if ( _columns == null )
                {
                    _columns = new GridViewColumnCollection();
                }
                return _columns;
            }
        }

        public ColumnTreeView()
        {
        }
    }
}
