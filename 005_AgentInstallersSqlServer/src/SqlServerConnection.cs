namespace Agent.Installers.SqlServer;

// Connection para un SQL Server clasificado como external del sistema.
// InstanceRegistryKey = "MSSQL15.MSSQLSERVER" (instancia por defecto). Para instancias nombradas: "MSSQL15.SQLEXPRESS".
// ServiceName = nombre del servicio Windows: "MSSQLSERVER", "MSSQL$SQLEXPRESS", etc.
public sealed record SqlServerConnection(string InstanceRegistryKey, string ServiceName);
