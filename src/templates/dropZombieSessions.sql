DECLARE @sql nvarchar(max) = N'';
SELECT @sql = @sql + N'DROP EVENT SESSION ' + QUOTENAME(name) + N' ON SERVER;'
FROM sys.server_event_sessions
WHERE name LIKE N'melretro[_]%' AND name NOT IN (SELECT name FROM sys.dm_xe_sessions);
EXEC sp_executesql @sql;
