-- The example's table and stored procedures, run by SQL Server's stand-in at start (SQLite SQL).
CREATE TABLE IF NOT EXISTS Customers (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    Email TEXT,
    Active INTEGER NOT NULL,
    Joined TEXT
)
GO
CREATE PROCEDURE AddCustomer @Name NVARCHAR(100), @Email NVARCHAR(100), @Active BIT, @Joined DATETIME AS
INSERT INTO Customers (Name, Email, Active, Joined) VALUES (@Name, @Email, @Active, @Joined);
SELECT last_insert_rowid()
GO
CREATE PROCEDURE UpdateCustomer @ID INT, @Name NVARCHAR(100), @Email NVARCHAR(100), @Active BIT, @Joined DATETIME AS
UPDATE Customers SET Name = @Name, Email = @Email, Active = @Active, Joined = @Joined WHERE ID = @ID
GO
CREATE PROCEDURE GetCustomer @ID INT AS
SELECT ID, Name, Email, Active, Joined FROM Customers WHERE ID = @ID
GO
CREATE PROCEDURE DeleteCustomer @ID INT AS
DELETE FROM Customers WHERE ID = @ID
GO
CREATE PROCEDURE ListCustomers AS
SELECT ID, Name, Email, Active, Joined FROM Customers ORDER BY ID
GO
CREATE PROCEDURE CountCustomers AS
SELECT COUNT(*) FROM Customers
GO
CREATE PROCEDURE CustomersXml AS
SELECT '<customer id="' || ID || '" name="' || Name || '"/>' FROM Customers ORDER BY ID
