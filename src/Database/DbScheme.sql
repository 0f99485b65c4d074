CREATE TABLE safe (id TEXT PRIMARY KEY, name TEXT, password TEXT, avatarid INTEGER, cloudusername TEXT, isdirty INTEGER NOT NULL DEFAULT 0);
CREATE TABLE user (id TEXT PRIMARY KEY, name TEXT, email TEXT);
CREATE TABLE uri (id TEXT PRIMARY KEY, type INTEGER, address TEXT, iconid TEXT);
CREATE TABLE pwcategory (id TEXT PRIMARY KEY, title TEXT);
CREATE TABLE pwdata (id TEXT PRIMARY KEY, uriid TEXT, password TEXT, title TEXT, comment TEXT, userid TEXT, safe TEXT, categoryid TEXT);
CREATE TABLE syncpasswordinfo (id TEXT PRIMARY KEY, pwdataid TEXT, syncstamp INTEGER, status INTEGER);
CREATE TRIGGER safeidchanged AFTER UPDATE OF id ON safe BEGIN UPDATE pwdata SET safe = NEW.id WHERE safe = OLD.id; END;
