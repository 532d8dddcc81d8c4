-- The tests' procedures, run by SQL Server's stand-in after the example's schema.sql.
CREATE PROCEDURE Echo @Value NVARCHAR(100) AS
SELECT @Value
GO
CREATE PROCEDURE Nothing AS
SELECT NULL WHERE 0
GO
CREATE PROCEDURE RenameCustomers @Name NVARCHAR(100), @NewName NVARCHAR(100) AS
UPDATE Customers SET Name = @NewName WHERE Name = @Name
