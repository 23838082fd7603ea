INSERT INTO ixreno (config_key, config_value) VALUES (N'setupdate', N'')
GO
