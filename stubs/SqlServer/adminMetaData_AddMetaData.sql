INSERT OR REPLACE INTO adminMetaData (name, value) VALUES (@name, @value);
