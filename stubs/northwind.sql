-- Stand-in for the Northwind sample database, which can't be had here: only the tables and
-- columns that sql/TerritorySearch.sql reads, with a few rows made up for this project.
CREATE TABLE Territories (TerritoryID nvarchar(20) NOT NULL PRIMARY KEY, TerritoryDescription nvarchar(50) NOT NULL);
CREATE TABLE EmployeeTerritories (EmployeeID int NOT NULL, TerritoryID nvarchar(20) NOT NULL, PRIMARY KEY (EmployeeID, TerritoryID));
CREATE TABLE Orders (OrderID int NOT NULL PRIMARY KEY, CustomerID nchar(5) NULL, EmployeeID int NULL, OrderDate datetime NULL);
INSERT INTO Territories VALUES ('10001', 'Harbour'), ('10002', 'Hillside'), ('10003', 'Riverbank'), ('10004', 'Meadow');
INSERT INTO EmployeeTerritories VALUES (1, '10001'), (1, '10002'), (2, '10002'), (3, '10003');
INSERT INTO Orders VALUES (1, 'ALPHA', 1, '2026-01-05'), (2, 'BRAVO', 2, '2026-01-09'), (3, 'ALPHA', 3, '2026-02-11'),
    (4, 'CHARL', 1, '2026-03-02'), (5, 'DELTA', NULL, '2026-03-15');
