/*
 * Turns a DataSourceDef into SQL Server connection settings for its chosen authentication mode and
 * keeps the SQL login password out of the stored connection string. Passwords are saved per
 * Windows user in a protected file whose name is built from the server, database and user ID.
 * ProtectLegacyPassword moves a password found in the connection string into that file.
 * CreateConnection places the stored password in the connection string only while building the
 * SqlConnection, and Open opens it and reports SQL errors without the connection string.
 */
using System.Security;
using Microsoft.Data.SqlClient;
using Plant3DDataBridge.Config;

namespace Plant3DDataBridge.DataAccess
{
    /// <summary>Applies an explicit, supported authentication mode without persisting credentials in the connection string.</summary>
    public static class SqlServerAuthentication
    {
        public static SqlConnectionStringBuilder Settings(Plant3DDataBridge.Config.DataSourceDef definition)
        {
            // Enum.IsDefined rejects integer values cast to the enum that match no named member.
            if (!Enum.IsDefined(typeof(SqlServerAuthenticationMode), definition.SqlAuthentication)) throw new InvalidOperationException("Choose a supported SQL Server authentication mode.");
            var builder = new SqlConnectionStringBuilder(PathResolver.Resolve(definition.ConnectionString));
            // In ConnectionString mode the resolved string is returned as written, including any
            // Authentication keyword.
            if (definition.SqlAuthentication != SqlServerAuthenticationMode.ConnectionString)
            {
                // The Authentication keyword is removed so the chosen mode decides the login; stored
                // credentials stay in place, except in Windows mode.
                builder.Remove("Authentication"); builder.IntegratedSecurity = definition.SqlAuthentication == SqlServerAuthenticationMode.Windows;
                if (builder.IntegratedSecurity) { builder.Remove("User ID"); builder.Remove("Password"); }
            }
            return builder;
        }

        /// <summary>
        /// Server and database are trimmed and upper-cased, so sql01 and " SQL01 " share one file,
        /// while the user ID is used as stored. Changing any of the three points to a different
        /// file, so the password must be stored again.
        /// </summary>
        private static string CredentialPath(SqlConnectionStringBuilder builder) => Path.Combine(
            ProtectedUserFile.Root(Path.Combine("Authentication", "SqlServer")),
            ProtectedUserFile.Hash(builder.DataSource.Trim().ToUpperInvariant() + "\n" +
                builder.InitialCatalog.Trim().ToUpperInvariant() + "\n" + builder.UserID) + ".dpapi");
        public static void SavePassword(Plant3DDataBridge.Config.DataSourceDef definition, SecureString password)
        {
            // Settings runs first, so a definition in Windows mode is refused here just like one
            // with no server or user name.
            var builder = Settings(definition); if (string.IsNullOrWhiteSpace(builder.DataSource) || string.IsNullOrWhiteSpace(builder.UserID) || builder.IntegratedSecurity) throw new InvalidOperationException("Enter a SQL Server and user name before storing the password.");
            // SecureStringToGlobalAllocUnicode yields UTF-16 text at two bytes per character, so
            // an 8-character password copies 16 bytes. The managed copy is cleared and the
            // unmanaged copy zeroed and freed even if the write throws.
            IntPtr pointer = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(password); byte[] bytes = null;
            try { bytes = new byte[password.Length * 2]; System.Runtime.InteropServices.Marshal.Copy(pointer, bytes, 0, bytes.Length); ProtectedUserFile.Write(CredentialPath(builder), bytes); }
            finally { if (bytes != null) Array.Clear(bytes, 0, bytes.Length); System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(pointer); }
        }
        /// <summary>
        /// When no file exists nothing is deleted, so a second call has no effect.
        /// </summary>
        public static void ForgetPassword(Plant3DDataBridge.Config.DataSourceDef definition) { string path = CredentialPath(Settings(definition)); if (System.IO.File.Exists(path)) System.IO.File.Delete(path); }
        public static bool HasPassword(Plant3DDataBridge.Config.DataSourceDef definition) => System.IO.File.Exists(CredentialPath(Settings(definition)));
        public static void ProtectLegacyPassword(Plant3DDataBridge.Config.DataSourceDef definition)
        {
            // Reads the connection string as stored, without resolving it; with no password in it
            // the method returns at once.
            var builder = new SqlConnectionStringBuilder(definition.ConnectionString); if (string.IsNullOrEmpty(builder.Password)) return;
            // The password is saved only for a SQL login with a user ID and outside Windows mode.
            // In every other case it is dropped unsaved, and either way it is then removed from
            // the definition's connection string.
            if (!builder.IntegratedSecurity && definition.SqlAuthentication != SqlServerAuthenticationMode.Windows && !string.IsNullOrWhiteSpace(builder.UserID))
            using (var secure = new SecureString()) { foreach (char c in builder.Password) secure.AppendChar(c); secure.MakeReadOnly(); SavePassword(definition, secure); }
            builder.Remove("Password"); definition.ConnectionString = builder.ConnectionString;
        }
        internal static SqlConnection CreateConnection(Plant3DDataBridge.Config.DataSourceDef definition)
        {
            var builder=Settings(definition);
            // A stored password is used only for non-integrated logins whose Authentication is
            // unset, SqlPassword or ActiveDirectoryPassword.
            bool needsPassword=!builder.IntegratedSecurity&&(builder.Authentication==SqlAuthenticationMethod.NotSpecified||builder.Authentication==SqlAuthenticationMethod.SqlPassword||builder.Authentication==SqlAuthenticationMethod.ActiveDirectoryPassword);
            // The protected file is read only when a user ID is set and the connection string
            // carries no password of its own; a missing file throws.
            if (needsPassword&&!string.IsNullOrWhiteSpace(builder.UserID)&&string.IsNullOrEmpty(builder.Password))
            { string path=CredentialPath(builder); if(!System.IO.File.Exists(path))throw new InvalidOperationException("SQL Server password is required. Open Data Sources and store your password for this Windows user."); byte[] bytes=ProtectedUserFile.Read(path);
              // An odd byte count cannot be UTF-16 text, so the file is treated as damaged. The
              // SqlConnection receives its string before the finally block clears the bytes and
              // removes the password from the builder.
              try { if(bytes.Length%2!=0)throw new InvalidOperationException("The protected SQL password is damaged. Store it again."); builder.Password=System.Text.Encoding.Unicode.GetString(bytes); return new SqlConnection(builder.ConnectionString); }
              finally { Array.Clear(bytes,0,bytes.Length); builder.Remove("Password"); }
            }
            return new SqlConnection(builder.ConnectionString);
        }

        /// <summary>Opens a direct SQL Server connection. The caller owns and disposes it.</summary>
        public static SqlConnection Open(Plant3DDataBridge.Config.DataSourceDef definition)
        {
            var connection = CreateConnection(definition);
            OpenChecked(connection);
            return connection;
        }

        /// <summary>
        /// On any failure the connection is disposed, so Open either returns an open connection
        /// owned by the caller or throws. A SqlException is replaced by a message carrying only its
        /// error number.
        /// </summary>
        private static void OpenChecked(SqlConnection connection)
        {
            try { connection.Open(); }
            catch (SqlException exception)
            {
                connection.Dispose();
                // Never include the connection string; it can contain passwords, endpoints and private tokens.
                throw new InvalidOperationException(
                    $"SQL Server connection failed (SQL error {exception.Number}). Check server, database, authentication, permissions and TLS certificate.");
            }
            catch { connection.Dispose(); throw; }
        }
    }
}
