namespace Galsavio.Communication.Center.Controls.Controls.DynamicListView
{
    using System.Collections.Generic;

    /// <summary>
    /// The columns a DynamicGridListView shows; callers assign an array or a list.
    /// </summary>
    public class ColumnConfig
    {
        public IEnumerable<Column> Columns { get; set; }
    }

    /// <summary>
    /// One column: its header text and the property of the row it shows.
    /// </summary>
    public class Column
    {
        public string Header { get; set; }
        public string DataField { get; set; }
    }
}
