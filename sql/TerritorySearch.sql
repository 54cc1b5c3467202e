-- Territory search: what this project adds to the Northwind database (SQL Server).
-- Batches are separated by GO lines. Every statement also runs on SQLite, for stubs/sqlserver.py.

-- The territory list that a caller sends: the columns of up_GetTerritory's result, in its order.
CREATE TYPE TerritoryTableType AS TABLE (
    TerritoryID nvarchar(20) NOT NULL,
    TerritoryDescription nvarchar(50) NULL)
GO
-- The most-recently-used list: one row per saved search, and the territories of each.
CREATE TABLE TerritorySearchHistory (
    TerritorySearchHistoryID int NOT NULL PRIMARY KEY,
    SearchDate datetime NOT NULL,
    SearchDescription nvarchar(100) NULL)
GO
CREATE TABLE TerritorySearchHistoryTerritory (
    TerritorySearchHistoryID int NOT NULL REFERENCES TerritorySearchHistory (TerritorySearchHistoryID),
    TerritoryID nvarchar(20) NOT NULL,
    PRIMARY KEY (TerritorySearchHistoryID, TerritoryID))
GO
CREATE PROCEDURE up_GetTerritory
AS
SELECT TerritoryID, TerritoryDescription FROM Territories ORDER BY TerritoryID;
GO
-- An order belongs to a territory through its employee; each order is returned once.
CREATE PROCEDURE up_GetOrdersByTerritory_TVP
    @territoryList TerritoryTableType READONLY
AS
SELECT OrderID, CustomerID, EmployeeID, OrderDate FROM Orders
WHERE EmployeeID IN (SELECT et.EmployeeID FROM EmployeeTerritories et
    JOIN @territoryList t ON t.TerritoryID = et.TerritoryID)
ORDER BY OrderID;
GO
-- The list is comma-delimited; spaces are ignored and each entry must match a whole TerritoryID.
CREATE PROCEDURE up_GetOrdersByTerritory_Delimited
    @territories nvarchar(max)
AS
SELECT OrderID, CustomerID, EmployeeID, OrderDate FROM Orders
WHERE EmployeeID IN (SELECT EmployeeID FROM EmployeeTerritories
    WHERE CONCAT(',', REPLACE(@territories, ' ', ''), ',') LIKE CONCAT('%,', TerritoryID, ',%'))
ORDER BY OrderID;
GO
CREATE PROCEDURE up_SaveTerritoryMRU
    @territoryList TerritoryTableType READONLY,
    @searchDate datetime,
    @searchDescription nvarchar(100)
AS
INSERT INTO TerritorySearchHistory (TerritorySearchHistoryID, SearchDate, SearchDescription)
SELECT COALESCE(MAX(TerritorySearchHistoryID), 0) + 1, @searchDate, @searchDescription
FROM TerritorySearchHistory;
INSERT INTO TerritorySearchHistoryTerritory (TerritorySearchHistoryID, TerritoryID)
SELECT DISTINCT (SELECT MAX(TerritorySearchHistoryID) FROM TerritorySearchHistory), TerritoryID
FROM @territoryList;
GO
CREATE PROCEDURE up_GetRecentTVPSearch
AS
SELECT TerritorySearchHistoryID, SearchDate, SearchDescription FROM TerritorySearchHistory
ORDER BY SearchDate DESC, TerritorySearchHistoryID DESC;
GO
CREATE PROCEDURE up_GetOrdersByRecentSearch
    @territorySearchHistoryID int
AS
SELECT OrderID, CustomerID, EmployeeID, OrderDate FROM Orders
WHERE EmployeeID IN (SELECT et.EmployeeID FROM EmployeeTerritories et
    JOIN TerritorySearchHistoryTerritory h ON h.TerritoryID = et.TerritoryID
    WHERE h.TerritorySearchHistoryID = @territorySearchHistoryID)
ORDER BY OrderID;
GO
