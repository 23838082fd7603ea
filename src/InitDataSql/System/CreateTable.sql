CREATE TABLE ixreno (
    config_key nvarchar(50) NOT NULL PRIMARY KEY,
    config_value nvarchar(500) NULL
)
GO
