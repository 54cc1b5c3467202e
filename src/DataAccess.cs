using System;
using System.Data;
using System.Data.SqlClient;
using ApplicationData; 

namespace DAL
{
    /// <summary>
    /// Every method is static and builds its own connection from the string it is given, so the
    /// class keeps no state between calls.
    /// </summary>
    public class DataAccess
    {
        //------------------------------------------------------------------
        // <summary>
        // GetTerritories gets a list of all territories in the Territories table.
        // </summary>
        // <param name="connectionString">The connection string for our database.</param>
        // <returns>A TerritoryDS dataset containg all territories.</returns>
        //------------------------------------------------------------------
        public static TerritoryDS GetTerritories(string connectionString)
        {
            // Create a default dataset object.
            TerritoryDS territories = new TerritoryDS();

            // Create the data adapter and configure it to execute the SQL Stored Procedure.
            SqlDataAdapter sqlAdapter = new SqlDataAdapter("up_GetTerritory", new SqlConnection(connectionString) );
            // Without this line, the name would be sent as plain SQL text rather than run as a
            // stored procedure.
            sqlAdapter.SelectCommand.CommandType = CommandType.StoredProcedure;
            // The adapter names its first result set "Table". This mapping makes Fill load the
            // rows into the typed Territory table rather than into a new table called "Table".
            sqlAdapter.TableMappings.Add("Table", territories.Territory.TableName);

            // Execute the SQL statement and load the results (table) into the returned dataset.
            sqlAdapter.Fill(territories);

            // Fill opens the connection and closes it again because it was closed on entry. The
            // connection itself is not disposed here.
            return territories;
        }

        //------------------------------------------------------------------
        // <summary>
        // GetOrdersWithTVP gets orders from the Northwind database on
        // the server for a list of territories.
        // This sample illustrates use of a SQL Server Table-Valued Parameter.
        // </summary>
        // <param name="connectionString">The connection string for our database.</param>
        // <param name="territoryList">A DataTable with a list of territory IDs.</param>
        // <returns>An OrdersDS dataset containg orders.</returns>
        //------------------------------------------------------------------
        public static OrdersDS GetOrdersWithTVP(string connectionString, DataTable territoryList)
        {
            // Create a default dataset object.
            OrdersDS orders = new OrdersDS();

            // Create the data adapter and configure it to execute the SQL Stored Procedure.
            SqlDataAdapter sqlAdapter = new SqlDataAdapter("up_GetOrdersByTerritory_TVP", new SqlConnection( connectionString ));
            sqlAdapter.SelectCommand.CommandType = CommandType.StoredProcedure;
            // The first result set maps into the typed Orders table. Without the mapping, Fill
            // would add a separate table and leave Orders empty.
            sqlAdapter.TableMappings.Add("Table", orders.Orders.TableName);

            // Set up the table-valued parameter, which is a DataTable based on the territory table.
            sqlAdapter.SelectCommand.Parameters.AddWithValue("@territoryList", territoryList );

            // Specify the structured SQL type of our table-valued parameter.
            sqlAdapter.SelectCommand.Parameters[0].SqlDbType = SqlDbType.Structured;

            // Execute the SQL statement and load the results (table) into the returned dataset.
            sqlAdapter.Fill(orders);

            // Fill opened and closed the connection itself, so the returned dataset holds no open
            // connection.
            return orders;
        }

        //------------------------------------------------------------------
        // <summary>
        // GetOrdersWithDelimitedString gets orders from the Northwind
        // database on the server for a list of territories. 
        // This sample illustrates parsing a delimited list on the server.
        // </summary>
        // <param name="connectionString">The connection string for our database.</param>
        // <param name="territoryList">A delimited string of territory IDs.</param>
        // <returns>An OrdersDS dataset containg orders.</returns>
        //------------------------------------------------------------------
        public static OrdersDS GetOrdersWithDelimitedString(string connectionString, string territoryList)
        {
            // Create a default dataset object.
            OrdersDS orders = new OrdersDS();

            // Create the data adapter and configure it to execute the SQL Stored Procedure.
            SqlDataAdapter sqlAdapter = new SqlDataAdapter("up_GetOrdersByTerritory_Delimited", new SqlConnection(connectionString));
            sqlAdapter.SelectCommand.CommandType = CommandType.StoredProcedure;
            // The first result set maps into the typed Orders table, as in the table-valued
            // parameter version.
            sqlAdapter.TableMappings.Add("Table", orders.Orders.TableName);

            // Create a delimited list as parameter.
            sqlAdapter.SelectCommand.Parameters.Add( new SqlParameter("@territories", territoryList));
            
            // Execute the SQL statement and load the results (table) into the returned dataset.
            sqlAdapter.Fill(orders);
            // The parsing rules and the delimiter for the string belong to the stored procedure,
            // not to this method.
            return orders;
        }

        //------------------------------------------------------------------
        // <summary>
        // SaveTerritoryMru updates the most-recently-used list of territory
        // searches.
        // </summary>
        // <param name="connectionString">The connection string for our database.</param>
        // <param name="searchDescription">A description of the MRU entry.</param>
        // <param name="territoryList">A territory table.</param>
        // <returns>None.</returns>
        //------------------------------------------------------------------
        public static void SaveTerritoryMRU(
            string connectionString,
            string searchDescription,
            DataTable territoryList)
        {
            // Create a an SQL command to execute the Stored Procedure.
            SqlCommand sqlCommand = new SqlCommand("up_SaveTerritoryMRU", new SqlConnection( connectionString ) );
            sqlCommand.CommandType = CommandType.StoredProcedure;
            sqlCommand.Parameters.AddWithValue("@territoryList", territoryList );
            // The type must be Structured for the DataTable to go to the server as a table-valued
            // parameter. It is set through index 0, so @territoryList must stay the first
            // parameter added.
            sqlCommand.Parameters[0].SqlDbType = SqlDbType.Structured;
            // The search time is the local clock of the client machine, not the server's time.
            sqlCommand.Parameters.Add(new SqlParameter("@searchDate", DateTime.Now));
            sqlCommand.Parameters.Add(new SqlParameter("@searchDescription", searchDescription));

            try
            {
                // Open the database, execute the command, close the database.
                // Note that this sample does not trap database error conditions.
                sqlCommand.Connection.Open();
                sqlCommand.ExecuteNonQuery();
            }
            finally
            {
                // Open can throw before the connection opens, so Close runs only when the state
                // shows Open. The exception still propagates to the caller, because there is no
                // catch block.
                if(sqlCommand.Connection.State == ConnectionState.Open)
                {
                    sqlCommand.Connection.Close();
                }
            }
        }

        //------------------------------------------------------------------
        // <summary>
        // GetRecentTVPSearch gets the MRU list of territory searches.
        // </summary>
        // <param name="connectionString">The connection string for our database.</param>
        // <returns>A dataseet with MRU list for searches.</returns>
        //------------------------------------------------------------------
        public static RecentSearchDS GetRecentTVPSearch(string connectionString)
        {
            // This method takes no parameters and returns every saved search that the procedure
            // yields.
            RecentSearchDS recentSearches = new RecentSearchDS();
            SqlDataAdapter sqlAdapter = new SqlDataAdapter("up_GetRecentTVPSearch", new SqlConnection(connectionString));

            // The mapping can be added before CommandType is set, because neither takes effect
            // until Fill runs.
            sqlAdapter.TableMappings.Add("Table", recentSearches.RecentSearch.TableName);

            sqlAdapter.SelectCommand.CommandType = CommandType.StoredProcedure;
            sqlAdapter.Fill(recentSearches);

            return recentSearches;
        }
        //------------------------------------------------------------------
        // <summary>
        // GetOrdersByRecentSearch will run the search based on history selection.
        // </summary>
        // <returns>An OrdersDS dataset.</returns>
        //------------------------------------------------------------------
        public static OrdersDS GetOrdersByRecentSearch(int historyId, string connectionString)
        {
            // historyId comes before connectionString here, which is the reverse of the order used
            // by the other methods.
            OrdersDS orders = new OrdersDS();
            SqlDataAdapter sqlAdapter = new SqlDataAdapter("up_GetOrdersByRecentSearch", new SqlConnection(connectionString));
            sqlAdapter.SelectCommand.CommandType = CommandType.StoredProcedure;
            // Replayed searches return the same shape as a live search, so they load into the same
            // Orders table.
            sqlAdapter.TableMappings.Add("Table", orders.Orders.TableName);
            // The history ID selects a saved search whose territory list is already stored on the
            // server, so no list is sent from here.
            sqlAdapter.SelectCommand.Parameters.Add(new SqlParameter("@territorySearchHistoryID", historyId));
            sqlAdapter.Fill(orders);
            return orders;
        }
    }
}
