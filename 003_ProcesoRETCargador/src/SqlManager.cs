using System;
using System.Data;
using System.Data.SqlClient;

namespace ProcesoRETCargador
{
    /// <summary>
    /// Wraps a single open connection and a single command that are reused across calls. Setting
    /// CommandText starts a new statement and clears the parameters of the previous one.
    /// </summary>
    public class SqlManager : IDisposable
    {
        private bool disposed;
        private SqlConnection conexion;
        private SqlCommand comando;

        #region Atributos

        public string CommandText
        {
            get
            {
                return comando.CommandText;
            }
            set
            {
                comando.CommandText = value;
                comando.Parameters.Clear();
            }
        }

        public CommandType CommandType
        {
            get
            {
                return comando.CommandType;
            }
            set
            {
                comando.CommandType = value;
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// The connection is opened straight away. If Open throws, the command and the connection
        /// are disposed before the exception goes on.
        /// </summary>
        public SqlManager(string connectionString)
        {
            conexion = new SqlConnection(connectionString);
            comando = conexion.CreateCommand();
            try
            {
                conexion.Open();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        #endregion

        #region Input

        /// <summary>
        /// The "@" prefix is added here, so callers pass the bare name. Adding the same name twice
        /// for one statement leaves both parameters on the command.
        /// </summary>
        public void AgregarParametro(string nombre, object objeto)
        {
            comando.Parameters.AddWithValue("@" + nombre, objeto);
        }

        #endregion

        #region Ejecuciones SQL

        public void EjecutarNonQuery()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SqlManager");
            }
            comando.ExecuteNonQuery();
        }

        public DataSet EjecutarQuery()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SqlManager");
            }
            // Fill opens and closes the connection only when it is closed. Because this connection
            // is already open, it stays open afterwards.
            using (SqlDataAdapter adaptador = new SqlDataAdapter(comando))
            {
                DataSet dataSet = new DataSet();
                adaptador.Fill(dataSet);
                return dataSet;
            }
        }

        #endregion

        #region Output

        /// <summary>
        /// The output parameter replaces one of the same name left by an earlier call. A DBNull
        /// result is returned as the default value of T.
        /// </summary>
        public T EjecutarNonQueryConOutput<T>(string nombreOutput, SqlDbType tipoOutput, int tamañoOutput)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SqlManager");
            }
            SqlParameter parametroOutput = new SqlParameter("@" + nombreOutput, tipoOutput)
            { Direction = ParameterDirection.Output, Size = tamañoOutput };
            if (comando.Parameters.Contains(parametroOutput.ParameterName))
            {
                comando.Parameters.RemoveAt(parametroOutput.ParameterName);
            }
            comando.Parameters.Add(parametroOutput);
            comando.ExecuteNonQuery();
            return parametroOutput.Value == DBNull.Value ? default(T) : (T)parametroOutput.Value;
        }

        #endregion

        #region IDisposable members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Guarded so it runs only once. Disposing the connection also closes it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                comando.Dispose();
                conexion.Dispose();
            }
            disposed = true;
        }
        #endregion
    }
}
