CREATE TABLE IF NOT EXISTS files (name TEXT, path TEXT, data BLOB);
