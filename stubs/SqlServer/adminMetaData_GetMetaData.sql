-- SQL Server stand-in: the stored procedure adminMetaData_GetMetaData, run on SQLite; returns the value of @name.
SELECT value FROM adminMetaData WHERE name = @name;
