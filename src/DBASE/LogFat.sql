-- Schema of the LogFat audit table (src/DBASE/Models/LogFat.cs), read and written through OrmLite,
-- which creates no table itself. Plain SQLite; apply it once to the billing database (BD_Faturacao).
-- Dates are ISO text (yyyy-MM-dd HH:mm:ss.FFFFFFF), Deleted is 0 or 1.
CREATE TABLE IF NOT EXISTS LogFat (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    ClassName TEXT,
    IDUtilizador TEXT,
    Data TEXT,
    ActionDetailsDescription TEXT,
    DataMember TEXT,
    FromMenu TEXT,
    CreatedOn TEXT,
    ModifiedOn TEXT,
    Deleted INTEGER NOT NULL DEFAULT 0
);
