IF DB_ID(N'#dbname#') IS NULL
BEGIN
    DECLARE @exists int
    EXEC master.dbo.xp_fileexist N'#dbpath#\#dbname#.mdf', @exists OUTPUT
    IF @exists = 1
        CREATE DATABASE [#dbname#] ON (FILENAME = N'#dbpath#\#dbname#.mdf'), (FILENAME = N'#dbpath#\#dbname#_log.ldf') FOR ATTACH
    ELSE
        CREATE DATABASE [#dbname#]
            ON (NAME = N'#dbname#', FILENAME = N'#dbpath#\#dbname#.mdf')
            LOG ON (NAME = N'#dbname#_log', FILENAME = N'#dbpath#\#dbname#_log.ldf')
END
GO
