DECLARE @errorLog nvarchar(4000) = CAST(SERVERPROPERTY('ErrorLogFileName') AS nvarchar(4000));
SELECT LEFT(@errorLog, LEN(@errorLog) - CHARINDEX(N'\', REVERSE(@errorLog)));
