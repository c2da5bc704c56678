using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using ValdaLor.Excepciones;

namespace ValdaLor.AccesoBaseDatos
{
    /// <summary>
    /// SQL Server implementation of BaseDatos. Every method that does not find an outer Transaccion
    /// opens its own connection and closes it before returning; an outer Transaccion's connection
    /// is never closed here.
    /// </summary>
    public class SqlServer : BaseDatos
    {
        public SqlServer()
        {
            // By default writes done outside an outer transaction still run inside a local
            // transaction that is committed or rolled back as a unit.
            this.UsarLocalTran = true;
        }

        public override IDbConnection CrearConexion()
        {
            // The connection is returned already open; the caller owns it and must close it.
            IDbConnection retConn = new SqlConnection(this.CadenaConexion);

            if (retConn.State == ConnectionState.Closed)
                retConn.Open();
            return retConn;
        }

        public override IDbCommand CrearComando(string sql, CommandType tipo)
        {
            SqlCommand retCmd = new SqlCommand(sql);

            retCmd.CommandType = tipo;
            return retCmd;
        }

        /// <summary>
        /// Agrega un parámetro al comando
        /// </summary>
        /// <param name="cmd">Comando al que se le agrega el parámetro</param>
        /// <param name="name">Nombre del parámetro a agregar</param>
        /// <param name="valor">Valor del paráamtro a agregar</param>
        /// <param name="size">Tamaño del parámetro</param>
        public void AgregarParametroAComando(IDbCommand cmd, string name, object valor,
            int size)
        {
            (cmd as SqlCommand).Parameters.Add(name, valor);
        }

        /// <summary>
        /// Agrega un parámetro al comando -- SqlServer
        /// </summary>
        /// <param name="cmd">Comando al que se le agrega el parámetro</param>
        /// <param name="name">Nombre del parámetro a agregar</param>
        /// <param name="valor">Valor del paráamtro a agregar</param>
        /// <param name="tipo">Tipo del dato del paámetro</param>
        /// <param name="size">Tamaño del parámetro</param>
        /// <param name="direccion">Dirección del parámetro</param>
        public override void AgregarParametroAComando(IDbCommand cmd, string name, object valor,
            string tipo, int size, ParameterDirection direccion)
        {
            // The constructor already sets the value; the tipo argument is not used, so SqlClient
            // infers the type from valor.
            SqlParameter sqlP = new SqlParameter(name, valor);

            sqlP.Size = size;
            sqlP.Value = valor;
            sqlP.Direction = direccion;
            (cmd as SqlCommand).Parameters.Add(sqlP);
        }

        /// <summary>
        /// Regresa el valor de la posición especificada en los parámetros del comando -- SqlServer
        /// </summary>
        /// <param name="cmd">Comando que contiene los parámetros</param>
        /// <param name="pos">Posición del valor del parámetro a extraer</param>
        /// <returns>Objeto</returns>
        public override object ValorParametro(IDbCommand cmd, int pos)
        {
            // pos is a zero-based index into the command's parameter collection; it is read after
            // execution to pick up output or return values.
            return ((cmd.Parameters[pos]) as SqlParameter).Value;
        }
        
        /// <summary>
        /// Mapea las columnas de una tabla hacia los parámetros del comando
        ///  -- SqlServer
        /// </summary>
        /// <param name="cmd">Comando que contiene los parámetros</param>
        /// <param name="name">Nombre del parámetro</param>
        /// <param name="columna">Columna a mapear</param>
        /// <param name="tipo">Tipo del parámetro</param>
        /// <param name="version">Versión de la fila de la que se toma el valor</param>
        public override void MapeaColumnaAParametroComando(IDbCommand cmd, 
            string name, string columna, string tipo, DataRowVersion version)
        {
            // No value is set here; the adapter fills it per row from SourceColumn using the given
            // row version.
            SqlParameter param = new SqlParameter();

            param.SourceColumn = columna;
            param.ParameterName = name;
            param.SourceVersion = version;
            (cmd as SqlCommand).Parameters.Add(param);
        }
        /// <summary>
        /// Graba tabla en base de datos
        /// </summary>
        /// <param name="dt">Tabla de datos a grabar</param>
        /// <param name="generarInsert">Indica si se genera insert automático</param>
        /// <param name="generarUpdate">Indica si se genera update automático</param>
        /// <param name="generarDelete">Indica si se genera delete automático</param>
        public override void GrabarTabla(DataTable dt, bool generarInsert,
            bool generarUpdate, bool generarDelete)
        {
            // conn and tran start null so the catch and finally blocks can tell whether they were
            // ever created.
            SqlConnection conn = null;
            SqlTransaction tran = null;

            try
            {
                // Controla si viene en una transacción
                if (this.Transaccion == null)
                {   // No viene en transacción
                    // With no outer Transaccion this method owns the connection, so it also
                    // commits, rolls back and closes it.
                    conn = new SqlConnection(this.CadenaConexion);
                    conn.Open();
                    if (this.UsarLocalTran)
                        tran = conn.BeginTransaction();
                }
                else
                {   // Viene en transacción
                    // Inside an outer Transaccion, its connection and transaction are reused and
                    // neither commit nor close happens here.
                    conn = (SqlConnection)this.Transaccion.Connection;
                    tran = (SqlTransaction)Transaccion;
                }

                SqlCommand selectCmd = ComandoSelect as SqlCommand;
                SqlCommandBuilder builder = new SqlCommandBuilder();
                SqlDataAdapter adapter = new SqlDataAdapter();

                // The builder derives its commands from the select command, so the adapter must be
                // given a select bound to the same connection and transaction first.
                if (this.UsarCommandBuilder)
                {
                    selectCmd = this.CrearComandoSeleccionarTodos(dt.TableName) as SqlCommand;
                    selectCmd.Connection = conn;
                    selectCmd.Transaction = tran;
                    // Crea un adapter que contenga un command generado por el BD
                    adapter = new SqlDataAdapter(selectCmd);
                    builder.DataAdapter = adapter;
                }

                // A command set beforehand by the caller takes priority; one is only generated
                // when none exists and the matching flag asks for it.
                if (this.ComandoInsert == null)
                {
                    if (generarInsert)
                    {
                        // Generated commands are stored in the properties so that they get this
                        // connection and transaction below like caller-supplied ones.
                        if (this.UsarCommandBuilder)
                            this.ComandoInsert = builder.GetInsertCommand();
                        else
                            this.ComandoInsert = this.MakeInsert(dt);
                    }
                }

                if (this.ComandoInsert != null)
                {
                    this.ComandoInsert.Connection = conn;
                    if (tran != null)
                        this.ComandoInsert.Transaction = tran;
                    adapter.InsertCommand = this.ComandoInsert as SqlCommand;
                }

                if (this.ComandoUpdate == null)
                {
                    if (generarUpdate)
                    {
                        if (this.UsarCommandBuilder)
                            this.ComandoUpdate = builder.GetUpdateCommand();
                        else
                            this.ComandoUpdate = this.MakeUpdate(dt);
                    }
                }

                if (this.ComandoUpdate != null)
                {
                    this.ComandoUpdate.Connection = conn;
                    if (tran != null)
                        this.ComandoUpdate.Transaction = tran;
                    adapter.UpdateCommand = this.ComandoUpdate as SqlCommand;
                }

                if (this.ComandoDelete == null)
                {
                    if (generarDelete)
                    {
                        if (this.UsarCommandBuilder)
                            this.ComandoDelete = builder.GetDeleteCommand();
                        else
                            this.ComandoDelete = this.MakeDelete(dt);
                    }
                }

                if (this.ComandoDelete != null)
                {
                    this.ComandoDelete.Connection = conn;
                    if (tran != null)
                        this.ComandoDelete.Transaction = tran;
                    adapter.DeleteCommand = this.ComandoDelete as SqlCommand;
                }

                // Row-by-row saving is only used with hand-built commands; with the command
                // builder the adapter always saves the whole table.
                if (this.GrabarFilaPorFila && !this.UsarCommandBuilder)
                    this.GrabarFilaAFila(dt, ComandoInsert, ComandoUpdate,
                        ComandoDelete);
                else
                    adapter.Update(dt);
                if (this.Transaccion == null)
                    if (tran != null)
                        tran.Commit();
            }
            catch (Exception ex)
            {
                // A rollback is only done for a local transaction; an outer Transaccion is left
                // for its owner to roll back.
                if (this.Transaccion == null)
                    if (tran != null)
                        tran.Rollback();
                // The message carries the key name and table name so the failing save can be
                // identified.
                throw new EasyExcepcion("[" + this.KeyName + "-" + dt.TableName + "] Error al grabar los datos",
                    this.ArmaException(ex));
            }
            finally
            {
                if (this.Transaccion == null)
                    if (conn != null)
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                // All four commands are cleared even on failure, so one save's commands never
                // carry into the next call.
                this.ComandoSelect = null;
                this.ComandoInsert = null;
                this.ComandoUpdate = null;
                this.ComandoDelete = null;
            }
        }

        /// <summary>
        /// Ejecuta el comando de ejecución escalar -- SqlServer
        /// </summary>
        /// <param name="comando">Comando a ejecutar</param>
        /// <returns>Objeto con el resultado de la ejecución escalar</returns>
        public override object EjecutarEscalar(IDbCommand comando)
        {
            SqlConnection conn = null;
            object obj = null;

            // Without an outer Transaccion a fresh connection is opened and closed after the call;
            // no local transaction is used for scalar queries.
            if (this.Transaccion == null)
            {
                conn = new SqlConnection(this.CadenaConexion);
                conn.Open();
            }
            else
                conn = (SqlConnection)Transaccion.Connection;
            comando.Connection = conn;
            if (this.Transaccion != null)
                comando.Transaction = this.Transaccion;
            try
            {
                obj = comando.ExecuteScalar();
            }
            finally
            {
                if (this.Transaccion == null)
                    conn.Close();
            }
            return obj;
        }

        /// <summary>
        /// Ejecuta el comando de ejecución NONQUERY -- SqlServer
        /// </summary>
        /// <param name="comando">Comando a ejecutar</param>
        /// <returns>Entero con el resultado de la ejecución NONQUERY</returns>
        public override int EjecutarNoQuery(IDbCommand comando)
        {
            SqlConnection conn = null;
            SqlTransaction tran = null;
            int rows = 0;

            try
            {
                // Same ownership rule as GrabarTabla: a local connection, plus a local transaction
                // when UsarLocalTran is set.
                if (this.Transaccion == null)
                {
                    conn = new SqlConnection(this.CadenaConexion);
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();
                    if (this.UsarLocalTran)
                        tran = conn.BeginTransaction();
                }
                else
                {
                    conn = (SqlConnection)this.Transaccion.Connection;
                    tran = (SqlTransaction)Transaccion;
                }
                comando.Connection = conn;
                if (tran != null)
                    comando.Transaction = tran;

                rows = comando.ExecuteNonQuery();
                // Commit only a local transaction; rows holds the count reported by
                // ExecuteNonQuery.
                if (this.Transaccion == null)
                    if (tran != null)
                        tran.Commit();
            }
            catch (Exception ex)
            {
                if (this.Transaccion == null)
                    if (tran != null)
                        tran.Rollback();
                throw new EasyExcepcion("[" + this.KeyName + "] Error al ejecutar NoQuery",
                    this.ArmaException(ex));
            }
            finally
            {
                if (this.Transaccion == null)
                    if (conn != null)
                    {
                        conn.Close();
                        conn.Dispose();
                    }
            }
            return rows;
        }

        /// <summary>
        /// Ejecuta el comando de ejecución READER -- SqlServer por el momento
        /// no entra en transacciones solo ejecución directa
        /// </summary>
        /// <param name="comando">Comando a ejecutar</param>
        /// <param name="modo">Modo en que se va a ejecutar la ejecución reader</param>
        /// <returns>Data Reader con el resultado de la ejecución Reader</returns>
        public override IDataReader EjecutarReader(IDbCommand comando, 
            CommandBehavior modo)
        {
            SqlConnection conn = null;
            IDataReader reader = null;

            // A new connection is always used here; Transaccion is ignored.
            conn = new SqlConnection(this.CadenaConexion);
            conn.Open();
            comando.Connection = conn;

            // The reader owns the connection: closing the reader closes it.
            try
            {
                reader = comando.ExecuteReader(modo | CommandBehavior.CloseConnection);
            }
            catch
            {
                conn.Close();
                throw;
            }

            return reader;
        }

        /// <summary>
        /// Crea la transacción
        /// </summary>
        /// <returns>Objeto Transaccción</returns>
        public override IDbTransaction CrearTransaccion()
        {
            // The connection is left open for the life of the transaction; later calls take it
            // from Transaccion.Connection.
            IDbConnection conn = new SqlConnection(this.CadenaConexion);
            conn.Open();
            this.Transaccion = conn.BeginTransaction();
            return this.Transaccion;
        }

        /// <summary>
        /// Rellena la tabla con la información que contiene y el comando select existente
        /// </summary>
        /// <param name="dt">Tabla a rellenar</param>
        public override void RecuperarTabla(DataTable dt)
        {
            SqlConnection conn = null;
            string sqlTxt = "";

            try
            {
                IDbCommand cmd = this.ComandoSelect;
                // With no select given, every row of the table named by dt.TableName is read.
                if (cmd == null)
                    cmd = this.CrearComandoSeleccionarTodos(dt.TableName);
                else
                    if (cmd.CommandText.IndexOf("*") > 0 && dt.Columns.Count > 0)
                    {   // Soporte para tablas creadas mediante SQL
                        string txt = cmd.CommandText.ToUpper();
                        // Only the text before WHERE is changed; a * in the filter is kept.
                        // Without WHERE the whole text is the select part.
                        int where = txt.IndexOf("WHERE");
                        int pos = 0;

                        if (where != -1)
                            pos = where;
                        else
                            pos = txt.Length;
                        string whereClause = cmd.CommandText.Substring(pos,
                            cmd.CommandText.Length - pos);
                        string selectClause = cmd.CommandText.Substring(0, pos);

                        // A column list that already has commas is left as it is.
                        if (selectClause.IndexOf(",", 0, selectClause.Length) == -1)
                        {
                            string cols = "";
                            foreach (DataColumn col in dt.Columns)
                                cols += col.ColumnName + ",";
                            // Drops the trailing comma, for example "A,B," becomes "A,B".
                            cols = cols.Substring(0, cols.Length - 1);
                            selectClause = selectClause.Replace("*", cols);
                            cmd.CommandText = selectClause + " " + whereClause;
                        }
                    }
                if (this.Transaccion != null)
                {
                    conn = (SqlConnection)this.Transaccion.Connection;
                    cmd.Connection = conn;
                    cmd.Transaction = this.Transaccion;
                }
                else
                {
                    conn = new SqlConnection(this.CadenaConexion);
                    cmd.Connection = conn;
                }

                // Saved before Fill so the error message can show the SQL that failed.
                sqlTxt = cmd.CommandText;

                // El comando SqlCommand se castea para poder obtener el SelectCommand
                SqlDataAdapter adapter = new SqlDataAdapter(cmd as SqlCommand);

                if (this.Transaccion != null)
                {
                    adapter.SelectCommand.Connection = (SqlConnection)this.Transaccion.Connection;
                    adapter.SelectCommand.Transaction = (SqlTransaction)this.Transaccion;
                }
                // Fill opens and closes the local connection itself when it finds it closed.
                adapter.Fill(dt);
            }
            catch (Exception ex)
            {
                throw new EasyExcepcion("[" + this.KeyName + "-" + dt.TableName + "] Error al recuperar datos: " +
                    sqlTxt, this.ArmaException(ex));
            }
            finally
            {
                if (conn != null)
                    if (this.Transaccion == null)
                    {
                        conn.Close();
                        conn.Dispose();
                        conn = null;
                    }
                // The select is cleared so a later call does not reuse this one.
                this.ComandoSelect = null;
            }
        }

        /// <summary>
        /// Crea el comando de Insert
        /// </summary>
        /// <param name="dt">Tabla en que se basa para crear el comando</param>
        /// <returns>Comando con el Insert Generado</returns>
        private IDbCommand MakeInsert(DataTable dt)
        {
            StringBuilder valBuilder = new StringBuilder(" values(");
            StringBuilder colBuilder = new StringBuilder("(");
            int i = 0;
            SqlParameter param = null;
            ArrayList lstCols = new ArrayList();

            foreach (DataColumn col in dt.Columns)
            {
                // Auto-increment columns are left out so the server generates their values.
                if (!col.AutoIncrement)
                {
                    if (i > 0)
                    {
                        valBuilder.Append(",");
                        colBuilder.Append(",");
                    }
                    // Parameter names are "@" plus the column name, for example column Id becomes
                    // @Id.
                    valBuilder.Append("@" + col.ColumnName);
                    colBuilder.Append(col.ColumnName);
                    i++;
                    param = new SqlParameter();
                    param.ParameterName = "@" + col.ColumnName;
                    param.SourceColumn = col.ColumnName;
                    param.SourceVersion = DataRowVersion.Current;
                    param.IsNullable = col.AllowDBNull;
                    lstCols.Add(param);
                }
            }
            valBuilder.Append(") ");
            colBuilder.Append(") ");

            string ins = "insert into " + dt.TableName + colBuilder.ToString() +
                valBuilder.ToString();
            SqlCommand cmd = (SqlCommand)this.CrearComando(ins,
                CommandType.Text);

            foreach (SqlParameter p in lstCols)
                cmd.Parameters.Add(p);
            return cmd;
        }

        /// <summary>
        /// Crea el comando de Delete
        /// </summary>
        /// <param name="dt">Tabla en que se basa para crear el comando</param>
        /// <returns>Comando con el Delete Generado</returns>
        private IDbCommand MakeDelete(DataTable dt)
        {
            ArrayList lstWhere = new ArrayList();
            SqlCommand cmd = (SqlCommand)this.CrearComando("delete from " + dt.TableName + MakeWhere(dt, lstWhere),
                CommandType.Text);

            foreach (SqlParameter p in lstWhere)
                cmd.Parameters.Add(p);
            return cmd;
        }

        /// <summary>
        /// Crea el comando de Update
        /// </summary>
        /// <param name="dt">Tabla en que se basa para crear el comando</param>
        /// <returns>Comando con el Update Generado</returns>
        private IDbCommand MakeUpdate(DataTable dt)
        {
            // Every non-auto-increment column is set, key columns included; the key is matched on
            // its original value.
            StringBuilder builder = new StringBuilder("update " + dt.TableName + " set ");
            int i = 0;
            ArrayList lstCols = new ArrayList();
            SqlParameter param = null;

            foreach (DataColumn col in dt.Columns)
            {
                if (!col.AutoIncrement)
                {
                    if (i > 0)
                        builder.Append(" , ");
                    builder.Append(col.ColumnName + " = " + "@" + col.ColumnName);
                    i++;
                    param = new SqlParameter();
                    param.ParameterName = "@" + col.ColumnName;
                    param.SourceColumn = col.ColumnName;
                    param.SourceVersion = DataRowVersion.Current;
                    lstCols.Add(param);
                }
            }
            builder.Append(MakeWhere(dt, lstCols));
            SqlCommand cmd = (SqlCommand)this.CrearComando(builder.ToString(),
                CommandType.Text);

            foreach (SqlParameter p in lstCols)
                cmd.Parameters.Add(p);

            return cmd;
        }

        /// <summary>
        /// Crea el pedazo del where que se va a usar para el update o delete
        /// </summary>
        /// <param name="dt">Tabla de que se basa para crear el WHERE</param>
        /// <param name="parametros">Parámetros del WHERE
        /// </param>
        /// <returns>String con el Where</returns>
        private string MakeWhere(DataTable dt, ArrayList parametros)
        {
            SqlParameter param = null;
            StringBuilder builderWhere = new StringBuilder(" where ");
            DataColumn[] colsPk = dt.PrimaryKey;

            // Update and delete need a primary key to find the row; a table without one throws.
            if (colsPk.Length == 0)
            {
                string mensaje = "No existe informacion de claves primarias para la tabla: " + dt.TableName;
                throw new ApplicationException(mensaje);
            }

            for (int pkContador = 0; pkContador < colsPk.Length; pkContador++)
            {
                DataColumn colPk = colsPk[pkContador];
                if (pkContador > 0)
                    builderWhere.Append(" AND ");
                // The "@PK" prefix keeps key parameters apart from the SET parameters of the same
                // column, for example Id = @PKId.
                builderWhere.Append(colPk.ColumnName + " = " + "@PK" + colPk.ColumnName);
                param = new SqlParameter();
                param.ParameterName = "@PK" + colPk.ColumnName;
                param.SourceColumn = colPk.ColumnName;
                // The original version is used so a row whose key was edited is still found by its
                // old key.
                param.SourceVersion = DataRowVersion.Original;
                parametros.Add(param);
            }
            return builderWhere.ToString();
        }

        /// <summary>
        /// Arma la excepción a mostrar dependiendo de las excepciones de 
        /// acceso a datos, dependiente del proveedor de datos, para que
        /// se muestren mensajes en detalle de los datos
        /// </summary>
        /// <param name="ex">Excepción original</param>
        /// <returns>Excepción armada con mensajes detallados</returns>
        protected override Exception ArmaException(Exception ex)
        {
            if (ex is SqlException)
            {
                SqlException sqlEx = (SqlException)ex;
                // The message starts with the server error number, which is also the key looked up
                // in sqlserver.xml.
                string sError = sqlEx.Number.ToString() + " " + sqlEx.Message;

                sError = MapeaError("sqlserver.xml", sqlEx.Number.ToString().Trim(), sError);

                return new EasyExcepcion(ex, sError);
            }
            else
                return ex;
        }
    }
}
