-- MWData schema of the Mac DM (bin/MWData.vdb5): the MWConfig table of name/value settings.
CREATE TABLE IF NOT EXISTS MWConfig (Name NVARCHAR(256) NOT NULL PRIMARY KEY, Value NTEXT);
