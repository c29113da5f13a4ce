-- SqlQryStatCollector
SELECT CAST(SERVERPROPERTY('EngineEdition') AS int) AS EngineEdition;
SELECT database_id, name FROM sys.databases;
