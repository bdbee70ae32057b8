-- SQL Server stand-in: the site database's schema, run on SQLite at every start.
CREATE TABLE IF NOT EXISTS adminMetaData (name TEXT PRIMARY KEY, value TEXT);
