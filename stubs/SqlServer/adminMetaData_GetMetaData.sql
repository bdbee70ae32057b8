SELECT value FROM adminMetaData WHERE name = @name;
