-- SQL Server stand-in: the stored procedure adminMetaData_AddMetaData, run on SQLite; sets @name to @value.
INSERT OR REPLACE INTO adminMetaData (name, value) VALUES (@name, @value);
