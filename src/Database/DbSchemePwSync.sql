CREATE TABLE syncsafeinfo (id TEXT PRIMARY KEY, safeid TEXT, syncstamp INTEGER, status INTEGER);
