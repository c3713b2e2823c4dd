namespace Galsavio.Communication.Center.Controls.Controls.DynamicListView
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;

    /// <summary>
    /// A ListView whose grid columns are built from its Config (ListScreen binds it to the view
    /// model's Config and ItemsSource to its Data).
    /// </summary>
    public class DynamicGridListView : ListView
    {
        public static readonly DependencyProperty ConfigProperty = DependencyProperty.Register(
            "Config", typeof(ColumnConfig), typeof(DynamicGridListView), new PropertyMetadata(null, (d, e) => ((DynamicGridListView)d).BuildColumns()));

        public ColumnConfig Config
        {
            get { return (ColumnConfig)GetValue(ConfigProperty); }
            set { SetValue(ConfigProperty, value); }
        }

        private void BuildColumns()
        {
            var gridView = new GridView();

            if (Config != null && Config.Columns != null)
            {
                foreach (var column in Config.Columns)
                {
                    gridView.Columns.Add(new GridViewColumn { Header = column.Header, DisplayMemberBinding = new Binding(column.DataField) });
                }
            }

            View = gridView;
        }
    }
}
