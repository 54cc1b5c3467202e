using System.Data;

namespace ApplicationData
{
    // Typed datasets that DataAccess fills. Each holds one table, named as its property, so that
    // the "Table" mapping DataAccess adds loads the result set into it; Fill adds the columns.

    public class TerritoryDS : DataSet
    {
        public DataTable Territory { get; }

        public TerritoryDS() { Territory = Tables.Add("Territory"); }
    }

    public class OrdersDS : DataSet
    {
        public DataTable Orders { get; }

        public OrdersDS() { Orders = Tables.Add("Orders"); }
    }

    public class RecentSearchDS : DataSet
    {
        public DataTable RecentSearch { get; }

        public RecentSearchDS() { RecentSearch = Tables.Add("RecentSearch"); }
    }
}
