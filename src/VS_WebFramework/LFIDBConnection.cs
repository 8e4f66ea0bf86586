using System;
using System.Data;
using System.Data.Odbc;

namespace VS_WebFramework
{
    /// <summary>
    /// Runs the program's SQL through ODBC with the connection string each caller hands in.
    /// </summary>
    public class LFIDBConnection
    {
        /// <summary>
        /// Fills the caller's DataSet; on a database error the DataSet gets no table and the
        /// error text goes to the debug log.
        /// </summary>
        public void ExecuteSEL(DataSet dataset, string sqlstmt, string connectionstring)
        {
            try
            {
                using (OdbcConnection connection = new OdbcConnection(connectionstring))
                using (OdbcDataAdapter adapter = new OdbcDataAdapter(sqlstmt, connection))
                {
                    adapter.Fill(dataset);
                }
            }
            catch (Exception err)
            {
                new WELRETROWebServices().CreateDebugFiles(err.Message + "\r\n", true);
            }
        }

        /// <summary>
        /// Runs one statement and returns "" when it succeeds, otherwise the error text.
        /// </summary>
        public string ExecuteCommand(string sqlstmt, string connectionstring)
        {
            try
            {
                using (OdbcConnection connection = new OdbcConnection(connectionstring))
                using (OdbcCommand command = new OdbcCommand(sqlstmt, connection))
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                return "";
            }
            catch (Exception err)
            {
                return err.Message;
            }
        }
    }
}
