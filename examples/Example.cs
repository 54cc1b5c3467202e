#:project ../src/DataAccess.csproj
// The six jobs in a user's order against NORTHWIND_CONNECTION; see the README for the command.
using System;
using System.Data;
using DAL;

string connection = Environment.GetEnvironmentVariable("NORTHWIND_CONNECTION")!;

void Show(string title, DataTable table)
{
    Console.WriteLine($"{title}: {table.Rows.Count} row(s)");
    foreach (DataRow row in table.Rows)
        Console.WriteLine("  " + string.Join(" | ", row.ItemArray));
}

DataTable territories = DataAccess.GetTerritories(connection).Territory;
Show("Territories", territories);

// Search the first two territories as a table-valued parameter, then as a delimited string.
DataTable chosen = territories.Clone();
chosen.ImportRow(territories.Rows[0]);
chosen.ImportRow(territories.Rows[1]);
Show("Orders (table-valued parameter)", DataAccess.GetOrdersWithTVP(connection, chosen).Orders);
string ids = $"{chosen.Rows[0]["TerritoryID"]},{chosen.Rows[1]["TerritoryID"]}";
Show($"Orders (\"{ids}\")", DataAccess.GetOrdersWithDelimitedString(connection, ids).Orders);

// Save the search, list the saved searches and replay the newest.
DataAccess.SaveTerritoryMRU(connection, "First two territories", chosen);
DataTable recent = DataAccess.GetRecentTVPSearch(connection).RecentSearch;
Show("Recent searches", recent);
int historyId = (int)recent.Rows[0]["TerritorySearchHistoryID"];
Show($"Orders (saved search {historyId})", DataAccess.GetOrdersByRecentSearch(historyId, connection).Orders);
