/*
 * xUnit tests that run each DataAccess job against the database named by NORTHWIND_CONNECTION and
 * check the rows it returns, so they rely on that database holding territories 10001 to 10004 and
 * the orders asserted below. TwoTerritories builds the search input that most tests share, and
 * OrderIds reduces a result to its order numbers in result order. The save tests add history rows
 * and then read row 0 as the newest, so they expect the recent list to come back newest first.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ApplicationData;
using Xunit;

namespace DAL.Tests
{
    public class DataAccessTests
    {
        static readonly string Connection = Environment.GetEnvironmentVariable("NORTHWIND_CONNECTION")!;

        static DataTable TwoTerritories()
        {
            DataTable territories = DataAccess.GetTerritories(Connection).Territory;
            // Clone copies the columns but no rows, so the two imported rows are the only
            // territories searched.
            DataTable chosen = territories.Clone();
            chosen.ImportRow(territories.Rows[0]);
            chosen.ImportRow(territories.Rows[1]);
            return chosen;
        }

        /// <summary>
        /// Keeps result order, so Assert.Equal also checks the order of the rows; the cast throws
        /// if OrderID is not an int.
        /// </summary>
        static int[] OrderIds(OrdersDS orders) => orders.Orders.Rows.Cast<DataRow>().Select(row => (int)row["OrderID"]).ToArray();

        [Fact]
        public void GetTerritoriesListsEveryTerritory()
        {
            DataTable territories = DataAccess.GetTerritories(Connection).Territory;
            Assert.Equal(new[] { "10001", "10002", "10003", "10004" }, territories.Rows.Cast<DataRow>().Select(row => row["TerritoryID"]));
            Assert.Equal("Harbour", territories.Rows[0]["TerritoryDescription"]);
        }

        [Fact]
        public void GetOrdersWithTVPReturnsEachOrderOfTheTerritoriesOnce()
        {
            Assert.Equal(new[] { 1, 2, 4 }, OrderIds(DataAccess.GetOrdersWithTVP(Connection, TwoTerritories())));
        }

        [Fact]
        public void GetOrdersWithDelimitedStringGivesTheSameOrders()
        {
            Assert.Equal(new[] { 1, 2, 4 }, OrderIds(DataAccess.GetOrdersWithDelimitedString(Connection, "10001,10002")));
        }

        [Fact]
        public void SavedSearchShowsFirstInTheRecentList()
        {
            // The one-second margin on each side allows for the saved date differing slightly from
            // the local clock.
            DateTime before = DateTime.Now.AddSeconds(-1);
            DataAccess.SaveTerritoryMRU(Connection, "Older", TwoTerritories());
            DataAccess.SaveTerritoryMRU(Connection, "Newer", TwoTerritories());

            DataRow newest = DataAccess.GetRecentTVPSearch(Connection).RecentSearch.Rows[0];
            Assert.Equal("Newer", newest["SearchDescription"]);
            Assert.InRange((DateTime)newest["SearchDate"], before, DateTime.Now.AddSeconds(1));
        }

        [Fact]
        public void GetOrdersByRecentSearchReplaysTheSavedSearch()
        {
            DataTable territories = TwoTerritories();
            DataAccess.SaveTerritoryMRU(Connection, "Replayed", territories);
            // Row 0 is taken to be the search just saved, since the list is expected newest first.
            int historyId = (int)DataAccess.GetRecentTVPSearch(Connection).RecentSearch.Rows[0]["TerritorySearchHistoryID"];

            Assert.Equal(OrderIds(DataAccess.GetOrdersWithTVP(Connection, territories)),
                OrderIds(DataAccess.GetOrdersByRecentSearch(historyId, Connection)));
        }

        // Error paths and the parsing rule that the jobs rest on.

        [Fact]
        public void SaveTerritoryMRUToAnUnreachableServerThrowsSqlException()
        {
            // Port 0 lets the OS pick a free port; once the listener stops, nothing listens on
            // that port, so the connection attempt fails.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            listener.Stop();
            var builder = new SqlConnectionStringBuilder(Connection) { ConnectTimeout = 3 };
            // Keeps the host and replaces any port, e.g. "localhost,1433" becomes
            // "localhost,<closed port>".
            builder.DataSource = builder.DataSource.Split(',')[0] + "," + ((IPEndPoint)listener.LocalEndpoint).Port;

            Assert.Throws<SqlException>(() => DataAccess.SaveTerritoryMRU(builder.ConnectionString, "Lost", TwoTerritories()));
        }

        [Fact]
        public void DelimitedListIgnoresSpacesAndMatchesWholeIdsOnly()
        {
            // Spaces around each id are ignored, so this finds the orders of 10001 and 10003.
            Assert.Equal(new[] { 1, 3, 4 }, OrderIds(DataAccess.GetOrdersWithDelimitedString(Connection, " 10001 , 10003 ")));
            // Neither "1000" nor "0001" is a whole id, so no order matches even though together
            // they spell 10001.
            Assert.Empty(OrderIds(DataAccess.GetOrdersWithDelimitedString(Connection, "1000,0001")));
        }
    }
}
