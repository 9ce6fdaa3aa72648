/*
 * Maps a source definition's DataSourceType to a concrete IExternalDataSource. Excel, SharePoint
 * Excel, SQL Server and OData each get their own reader, and GeometricArea is rejected because it
 * has no external connection.
 */
using Plant3DDataBridge.Config;
using System;

namespace Plant3DDataBridge.DataAccess
{
    public static class ExternalDataSourceFactory
    {
        public static IExternalDataSource Create(DataSourceDef def)
        {
            switch (def.DataSourceType)
            {
                case DataSourceType.Excel: return new ExcelDataSource(def, null);
                case DataSourceType.ExcelSharePoint: return new SharePointExcelDataSource(def, null);
                case DataSourceType.SqlServer: return new SqlServerDataSource(def);
                case DataSourceType.OData: return new ODataDataSource(def, null, false);
                case DataSourceType.GeometricArea:
                    throw new InvalidOperationException("Data source '" + def.Name + "' is a GeometricArea source and has no external connection; it must be resolved via the sync engine's Area geometry index, not IExternalDataSource.");
                // Any type not matched above, including values added to the enum later, falls
                // through to the SQLite reader.
                default: return new SqliteDataSource(def);
            }
        }
    }
}
