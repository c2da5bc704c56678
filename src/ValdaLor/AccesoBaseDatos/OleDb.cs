using System;
using System.Data.OleDb;
using System.Collections;
using System.Data;
using System.Text;
using ValdaLor.AccesoBaseDatos;
using System.Diagnostics;
using ValdaLor.Excepciones;

namespace ValdaLor.AccesoBaseDatos
{
	public class OleDb : BaseDatos 
	{
		#region Constructor
		public OleDb()
		{
		}
		#endregion 

		#region Sobreescritos de BaseDatos

		#region Métodos de Servicio

		/// <summary>
		/// Comando para conectarse a la base de datos.
		/// </summary>
		/// <returns>Objeto que abstrae la conexión a la base de datos.</returns>
		public override System.Data.IDbConnection CrearConexion()
		{
			IDbConnection conexion = new OleDbConnection(this.CadenaConexion );
			if (conexion.State == ConnectionState.Closed)
			{
				conexion.Open();
			}
			return conexion;
		}

		/// <summary>
		/// Genera el comando para consultar datos
		/// </summary>
		/// <param name="sql">Consulta</param>
		/// <param name="tipo">Tipo</param>
		/// <returns>Comando</returns>
		public override IDbCommand CrearComando(string sql, CommandType tipo) 
		{
 
			OleDbCommand cmd = new OleDbCommand(sql);   
			cmd.CommandType = tipo;
			return (cmd);     
		}


       

		/// <summary>
		/// Recupera el valor de un parámetro
		/// </summary>
		/// <param name="cmd">comando generador</param>
		/// <param name="nombre">nombre del parámetro</param>
		/// <returns>valor del parámetro</returns>
		public override object ValorParametro(IDbCommand cmd, string nombre)
		{
            // The '@' prefix is removed because parameters are added under the bare name; the
            // lookup must strip it too or IndexOf returns -1 and the positional overload fails.
            return (this.ValorParametro(cmd, cmd.Parameters.IndexOf(nombre.Replace('@', ' ').Trim())));
        
        
		}


        /// <summary>
        /// This overload ignores size and leaves the marker in the SQL text unchanged, so the
        /// caller must already have written "?" in the statement.
        /// </summary>
        public void AgregarParametroAComando(IDbCommand cmd, string name, object valor, int size)
        {
            ((OleDbCommand)cmd).Parameters.Add(name.Replace('@', ' ').Trim(), valor);


        }
        /// <summary>
		/// Obtiene el Valor de un parámetro
		/// </summary>
		/// <param name="cmd">Comando</param>
		/// <param name="pos">posición del parámetro</param>
		/// <returns>valor</returns>
		public override object ValorParametro(IDbCommand cmd, int pos)
		{
            // The 'as' cast yields null for a non-OleDb parameter, which then throws on reading
            // Value.
            return ((cmd.Parameters[pos] as OleDbParameter).Value);
		}

		/// <summary>
		/// Agrega un parámetro al comando
		/// </summary>
		/// <param name="cmd">comando</param>
		/// <param name="name">nombre del parámetro</param>
		/// <param name="valor">valor del parámetro</param>
		/// <param name="tipo">tipo del Parámetro según en el tipo especificado por el proveedor</param>
		/// <param name="size">tamaño</param>
		/// <param name="direccion">tipo de Parámetro</param>
		public override void AgregarParametroAComando(IDbCommand cmd,string name, object valor,string tipo, int size,ParameterDirection direccion) 
		{
			// Type.GetType needs a full .NET type name such as "System.Int32"; an unknown name
			// yields null and GetOleDbType then fails when it reads FullName.
			OleDbParameter param = new OleDbParameter(name.Replace('@',' ').Trim(),GetOleDbType(Type.GetType(tipo)));
			param.Size = size;
			param.Value = valor;
			param.Direction = direccion;
			// OLE DB binds parameters by position, not by name, so the named marker in the SQL
			// text becomes "?". Parameters must therefore be added in the same order their markers
			// appear in the statement.
			cmd.CommandText  = cmd.CommandText.Replace(name,"?");
			((OleDbCommand)cmd).Parameters.Add(param);
		}

		/// <summary>
		/// Mapea el valor de una columna en un paramétro
		/// </summary>
		/// <param name="cmd">Comando</param>
		/// <param name="name">nombre del Parámetro</param>
		/// <param name="columna">nombre de la columna (origen)</param>
		/// <param name="tipo">tipo del Parámetro según en el tipo especificado por el proveedor</param>
		/// <param name="version">versión</param>
		public override void MapeaColumnaAParametroComando(IDbCommand cmd, string name,string columna,string tipo, DataRowVersion version) 
		{
			OleDbParameter param = new OleDbParameter(name.Replace('@',' ').Trim(),GetOleDbType(Type.GetType(tipo)));
			param.SourceColumn = columna;
			param.SourceVersion = version;
			// The marker becomes "?" for the same reason; the call order of these mapping methods
			// fixes the binding order.
			cmd.CommandText  = cmd.CommandText.Replace(name,"?");			
			((OleDbCommand)cmd).Parameters.Add(param);			
		}

		/// <summary>
		/// Crea una transacción
		/// </summary>
		/// <returns>Transacción</returns>
		public override System.Data.IDbTransaction CrearTransaccion()
		{
            // These timings go to the "ValdaLor" event log; writing needs that source to exist or
            // the rights to create it, otherwise WriteEntry throws before the transaction is
            // returned.
            DateTime Medida = DateTime.Now;

			IDbConnection conexion = new OleDbConnection(this.CadenaConexion);
            DateTime MedidaConAbierta;

            if (conexion.State == ConnectionState.Closed)
			{
                MedidaConAbierta = DateTime.Now;
				conexion.Open();
                EventLog.WriteEntry("ValdaLor", "CrearTransaccion Con Abierta: " + DateTime.Now.Subtract(MedidaConAbierta).TotalSeconds, EventLogEntryType.Information, MedidaConAbierta.Millisecond);
   
			}
            DateTime MedidaTranAbierta = DateTime.Now ;
			// The connection belongs to the transaction; it stays open until whoever ends the
			// transaction closes Transaccion.Connection.
			this.Transaccion = conexion.BeginTransaction();
            EventLog.WriteEntry("ValdaLor", "CrearTransaccion Tran abierta: " + DateTime.Now.Subtract(MedidaTranAbierta).TotalSeconds, EventLogEntryType.Information, MedidaTranAbierta.Millisecond);
 
            EventLog.WriteEntry("ValdaLor", "CrearTransaccion Final: " + DateTime.Now.Subtract(Medida).TotalSeconds, EventLogEntryType.Information, Medida.Millisecond);
 
			return this.Transaccion;
		}

        /// <summary>
        /// Graba todos los datos contenidos en un DataTable en la base de datos
        /// </summary>
        /// <param name="dt">Fuente de datos</param>
        /// <param name="generarInsert">generar un comando de inserción simple y automatico</param>
        /// <param name="generarUpdate">generar un comando de actualización simple y automatico</param>
        /// <param name="generarDelete">generar un comando de eliminación simple y automatico</param>            
		public override void GrabarTabla(DataTable dt,bool generarInsert, bool generarUpdate, bool generarDelete) 
		{

			OleDbConnection conexion = null;
			OleDbTransaction trans = null;
            // This is replaced when UsarCommandBuilder is true. Without the command builder the
            // adapter has no select command, so only explicit or generated insert, update and
            // delete commands are used.
            OleDbCommand selectCommand = ComandoSelect as OleDbCommand;

            OleDbCommandBuilder cmdBuilder = new OleDbCommandBuilder();
            OleDbDataAdapter adaptador = new OleDbDataAdapter();

			try 
			{

                // With an outer transaction, its connection and transaction are reused and left
                // open; only a connection opened here is closed, and only a local transaction is
                // committed or rolled back.
                if (this.Transaccion == null)
                {
                    conexion = new OleDbConnection(this.CadenaConexion);

                    conexion.Open();

                    if (this.UsarLocalTran)
                    {
                        trans = conexion.BeginTransaction();

                    }
                }
                else
                {
                    conexion = (OleDbConnection)this.Transaccion.Connection;
                    trans = (OleDbTransaction)this.Transaccion;
                }

                if (this.UsarCommandBuilder == true)
				{

                    selectCommand = (OleDbCommand)this.CrearComandoSeleccionarTodos(dt.TableName);
                    selectCommand.Connection = conexion;
                    selectCommand.Transaction = trans;
                    adaptador = new OleDbDataAdapter(selectCommand);
                    // The builder derives its commands from this select. It needs the key or
                    // unique information that the select returns, and it needs the connection
                    // already assigned.
                    cmdBuilder.DataAdapter = adaptador;
                
				}
				// los generamos automaáticos si se solicitan y además no se hán definido los comandos
                if (this.ComandoInsert == null)
                {
                    if (generarInsert == true)
                    {
                        if (this.UsarCommandBuilder == true)
                        {
                            this.ComandoInsert = cmdBuilder.GetInsertCommand();
                        }
                        else
                        {
                            this.ComandoInsert = this.MakeInsert(dt);
                        }
                    }
                }
                // Commands set beforehand take priority over generated ones. Each command is bound
                // to the current connection and transaction so the adapter runs them inside it.
                if (this.ComandoInsert != null)
                {
                    this.ComandoInsert.Connection = conexion;
                    this.ComandoInsert.Transaction = trans;
                    adaptador.InsertCommand = this.ComandoInsert as OleDbCommand;
                    
                }
                if (this.ComandoUpdate == null)
                {
                    if (generarUpdate == true)
                    {

                        if (this.UsarCommandBuilder == true)
                        {
                            this.ComandoUpdate = cmdBuilder.GetUpdateCommand();
                        }
                        else
                        {
                            this.ComandoUpdate = this.MakeUpdate(dt);
                        }

                    }
                }
                if (this.ComandoUpdate != null)
                {
                    this.ComandoUpdate.Connection = conexion;
                    this.ComandoUpdate.Transaction = trans;
                    adaptador.UpdateCommand = this.ComandoUpdate as OleDbCommand;
                    
                }
                if (this.ComandoDelete == null)
                {
                    if (generarDelete == true)
                    {
                        if (this.UsarCommandBuilder == true)
                        {
                            this.ComandoDelete = cmdBuilder.GetDeleteCommand();
                        }
                        else
                        {
                            this.ComandoDelete = this.MakeDelete(dt);
                        }
                    }
                }
                if (this.ComandoDelete != null)
                {
                    this.ComandoDelete.Connection = conexion;
                    this.ComandoDelete.Transaction = trans;
                    adaptador.DeleteCommand = this.ComandoDelete as OleDbCommand;
                }

				// Update sends only rows whose state is Added, Modified or Deleted. A row of a
				// kind whose command is null makes the adapter throw, and that error goes to the
				// catch block.
				adaptador.Update(dt);
                if (this.Transaccion == null && trans != null)
                {
                    trans.Commit();

                }


			}
			catch (Exception e) 
			{
                if (this.Transaccion == null)
                {
                    if (trans != null)
                    {
                        trans.Rollback();
                    }

                }
				// The original error is turned into a readable message by ArmaException and kept
				// as the inner exception, tagged with the key name and the table.
				throw(new EasyExcepcion("[" + this.KeyName + "-" + dt.TableName + "] Error al grabar los datos", this.ArmaException(e)));
			}
			finally 
			{
				if (this.Transaccion == null)
				{
					if (conexion != null)
					{
						conexion.Close();
						conexion.Dispose();
					}
				}
                // The commands are cleared even on failure, so each call to GrabarTabla must set
                // its own commands again; generated commands are never reused from one table to
                // the next.
                this.ComandoSelect = null;
				this.ComandoInsert = null;
				this.ComandoUpdate = null;
				this.ComandoDelete = null;
            }
		}
		
		

		/// <summary>
		/// Ejecuta una consulta
		/// </summary>
		/// <param name="comando">Comando</param>
		/// <returns>Retorna el número de líneas afectadas</returns>
		public override object EjecutarEscalar(IDbCommand comando)
		{
			OleDbConnection cnn = null;
			object rdo = null;
			if (this.Transaccion == null)
			{
				cnn = new OleDbConnection(this.CadenaConexion);
				cnn.Open();

			}
			else
			{
				cnn = (OleDbConnection) Transaccion.Connection;
			}
			
			comando.Connection = cnn ;

			if (this.Transaccion != null) 
			{
				comando.Transaction = this.Transaccion ;
			}
			try
			{
				rdo = comando.ExecuteScalar();
			}
			finally
			{
				if (this.Transaccion == null)
				{
					cnn.Close();

				}
			}
			return rdo;
		}

		/// <summary>
		/// Ejecuta un comando que no devuelve datos
		/// </summary>
		/// <param name="comando">Comando</param>
		/// <returns>Retorna el número de líneas afectadas</returns>
		public override int EjecutarNoQuery(IDbCommand comando)
		{
			OleDbConnection cnn = null;
			OleDbTransaction tran = null;
			int rdo = 0;
			try
			{
				if (this.Transaccion == null)
				{
					cnn = new OleDbConnection(this.CadenaConexion);

					if (cnn.State == ConnectionState .Closed )
					{
						cnn.Open();
					}

					// Without an outer transaction, a local one is used only when UsarLocalTran is
					// set; otherwise the statement runs in autocommit.
					if (this.UsarLocalTran)
                  {
						tran = cnn.BeginTransaction();
					}
				}
				else
				{
					cnn = (OleDbConnection) this.Transaccion.Connection;
					tran = (OleDbTransaction) this.Transaccion;
				}

				comando.Connection = cnn ;
			
				if (tran != null)
				{
					comando.Transaction = tran ;
				}
			
				rdo = comando.ExecuteNonQuery();
                if (this.Transaccion == null && tran != null)
                {
                    tran.Commit();
                }
			}
			catch (Exception e) 
			{
                // A rollback happens only on a transaction started here; an outer transaction is
                // left for its owner to decide.
                if (this.Transaccion == null && tran != null)
                {
                    tran.Rollback();
                }
                throw (new EasyExcepcion("[" + this.KeyName + "] Error al ejecutar NoQuery", this.ArmaException(e)));
			}
			finally
			{
				if (this.Transaccion == null)
				{
					if (cnn != null)
					{
						cnn.Close();
						cnn.Dispose();
					}

				}
				
				
			}
			return rdo  ;    
		}

		/// <summary>
		/// Retorna un DataReader 
		/// </summary>
		/// <param name="comando">Comando</param>
		/// <param name="modo">Modo de cursor</param>
		/// <returns></returns>
        public override IDataReader EjecutarReader(IDbCommand comando, CommandBehavior modo)
        {
            OleDbConnection cnn = null;
            IDataReader Reader = null;
 
            cnn = new OleDbConnection(this.CadenaConexion);

            cnn.Open();
            comando.Connection = cnn;
            // The reader owns the connection: closing the reader closes it. Transaccion is not
            // applied here.
            try
            {
                Reader = comando.ExecuteReader(modo | CommandBehavior.CloseConnection);
            }
            catch
            {
                cnn.Close();
                throw;
            }
            return Reader;
        }


		/// <summary>
		/// Recupera una tabla de datos a partir de su consulta
		/// </summary>
		/// <param name="dt">Origen de datos</param>
		public override void RecuperarTabla(DataTable dt) 
        {

            OleDbConnection cnn = null;
             try
            {

                IDbCommand q = this.ComandoSelect;
				
                // Without a prepared select command, every row of the table named by dt.TableName
                // is loaded.
                if (q == null)
                {
                    q = this.CrearComandoSeleccionarTodos(dt.TableName);
                }

                if (this.Transaccion != null)
                {
                    cnn = this.Transaccion.Connection as OleDbConnection;
                    q.Connection = cnn;
                    q.Transaction = this.Transaccion;
                    
                }
                else
                {
                    cnn = new OleDbConnection(this.CadenaConexion);
                    q.Connection = cnn;
                }
                OleDbDataAdapter adaptador = new OleDbDataAdapter(q as OleDbCommand);

                if (this.Transaccion != null)
                {
                    adaptador.SelectCommand.Connection = (OleDbConnection)this.Transaccion.Connection;
                    adaptador.SelectCommand.Transaction = (OleDbTransaction)this.Transaccion;
                    
                }
                // Fill opens a closed connection by itself and then closes it again; an open
                // connection that belongs to a transaction is left open.
                adaptador.Fill(dt);
            }
            catch (Exception ex)
            {
                throw (new EasyExcepcion("[" + this.KeyName + "-" + dt.TableName + "] Error al recuperar datos", this.ArmaException(ex)));
            }
            finally
            {
                if (cnn != null)
                {
                    if (this.Transaccion == null)
                    {
                        cnn.Close();
                        cnn.Dispose();
                        cnn = null;
                   }
                }

                // ComandoSelect is cleared after every load, so a custom query applies to a single
                // RecuperarTabla call only.
                this.ComandoSelect = null;
                
            }
        }



		#endregion

		#region Inserción, Actualización, Eliminación, MakeWhere, construye un comando (driver dependiente)

		/// <summary>
		/// Crea un comando de inserción en base de datos
		/// </summary>
		/// <param name="dt">DataTable a partir del cual se generará el comando</param>
		/// <returns>comando generador de Inserciones en base de datos</returns>
		private IDbCommand MakeInsert(DataTable dt) 
		{
			StringBuilder valueClause = new StringBuilder(" values(");
			// With columns Id (autoincrement), Name and Age the text is
			// "insert into T(Name,Age)  values(?,?) ".
			StringBuilder fieldClause = new StringBuilder("(");
			int pos = 0;
			ArrayList parametros = new System.Collections.ArrayList();
			OleDbParameter param = null;
			foreach (DataColumn col in dt.Columns) 
			{
				// Autoincrement columns are left out because the database assigns them; the number
				// of markers and parameters always equals the number of columns that remain.
				if (col.AutoIncrement == false) 
				{
					if (pos > 0) 
					{
						valueClause.Append(",");
						fieldClause.Append(",");
					}
					valueClause.Append("?");
					fieldClause.Append(col.ColumnName);
					pos ++;
					param = new OleDbParameter(col.ColumnName,GetOleDbType(col.DataType));
					param.SourceColumn = col.ColumnName;
					param.SourceVersion = DataRowVersion.Proposed;
					parametros.Add(param);

				}
			}
			valueClause.Append(") ");
			fieldClause.Append(") ");
			StringBuilder sql = new StringBuilder("insert into " + dt.TableName + fieldClause.ToString() + valueClause.ToString());

			OleDbCommand cmd = (OleDbCommand)this.CrearComando (sql.ToString (),CommandType.Text );
			foreach (OleDbParameter p in parametros)
			{
				cmd.Parameters.Add(p);
			}
            return (cmd);
		}

		/// <summary>
		/// Crea un comando de eliminación a la base de datos
		/// </summary>
		/// <param name="dt">DataTable a partir del cual se generará el comando</param>
		/// <returns>comando generador de eliminaciones a base de datos</returns>
		private IDbCommand MakeDelete(DataTable dt) 
		{
			ArrayList parametros = new System.Collections.ArrayList();
			OleDbCommand cmd = (OleDbCommand)this.CrearComando ("delete from " + dt.TableName + this.MakeWhere(dt, parametros) , CommandType.Text );
			foreach (OleDbParameter p in parametros)
			{
				cmd.Parameters.Add(p);
			}
            return (cmd);

		}

		/// <summary>
		/// Crea un comando de actualización a la base de datos
		/// </summary>
		/// <param name="dt">DataTable a partir del cual se generará el comando</param>
		/// <returns>comando generador de Actualizaciones a base de datos</returns>
		private IDbCommand MakeUpdate(DataTable dt) 
		{
			StringBuilder sql = new StringBuilder("update " + dt.TableName + " set "); 
			int pos = 0;
			ArrayList parametros = new System.Collections.ArrayList();
			OleDbParameter param =null;
			foreach (DataColumn col in dt.Columns) 
			{
				if (col.AutoIncrement == false) 
				{
					if (pos > 0) 
					{
						sql.Append(" , ");
					}
					sql.Append(col.ColumnName + "= ? ");
					pos ++;
					param = new OleDbParameter(col.ColumnName,GetOleDbType(col.DataType));
					param.SourceColumn = col.ColumnName;
					param.SourceVersion = DataRowVersion.Current;
					parametros.Add(param);
				}
			}
			// The key parameters are added after the SET parameters, matching their order in the
			// text: SET values use the Current version, WHERE keys use the Original version. This
			// lets an update change a key value and still find the row.
			sql.Append(this.MakeWhere(dt,parametros));
			OleDbCommand cmd = (OleDbCommand)this.CrearComando (sql.ToString (),CommandType.Text );
			foreach (OleDbParameter p in parametros)
			{
				cmd.Parameters.Add(p);
			}
            return (cmd);
		}

		/// <summary>
		/// Crea la cláusula Where a partir de un DataTable
		/// </summary>
		/// <param name="dt">Origen de datos</param>
		/// <param name="parametros">Colección de parámetros</param>
		/// <returns>Cláusula Where</returns>
		private string MakeWhere(DataTable dt, ArrayList parametros)
		{
            OleDbParameter param = null;

			StringBuilder sql = new StringBuilder(" where ");
			DataColumn[] pk = dt.PrimaryKey;
			// With no primary key the update or delete statement could not tell rows apart, so
			// generation stops instead of producing a WHERE that would match every row.
			if (pk.Length == 0)
			{
				string mens = "No existe informacion de claves primarias para la tabla: " + dt.TableName;
				throw (new System.ApplicationException(mens));
			}
			for (int i = 0; i < pk.Length; i ++)
			{
				DataColumn col = pk[i];
				if (i > 0)
				{
					sql.Append( " AND ");
				}
				sql.Append(col.ColumnName + " = ?");
                param = new OleDbParameter(col.ColumnName, GetOleDbType(col.DataType));
				param.SourceColumn = col.ColumnName;
				// Original is used so that the WHERE matches the row as it was loaded, even when
				// the key was edited or the row was deleted.
				param.SourceVersion = DataRowVersion.Original;
				parametros.Add(param);
			}
			return (sql.ToString());
		}
		#endregion
		
		#region Identifica provider

		/// <summary>
		/// Convierte un tipo de dato a su enumerador OleDb
		/// </summary>
		/// <param name="tp">tipo de dato .Net origen</param>
		/// <returns>tipo de datoOleDb</returns>
		private OleDbType GetOleDbType(Type tp) 
		{
			// Char and String both map to OleDbType.Char.
			switch (tp.FullName)
			{
				case "System.Char" :
				case "System.String" : return OleDbType.Char;
				case "System.DateTime" : return OleDbType.DBTimeStamp ;
				case "System.Int16" : return OleDbType.SmallInt;
				case "System.Int32" : return OleDbType.Integer;
				case "System.Decimal" : return OleDbType.Decimal;
				case "System.Int64" : return OleDbType.BigInt ;
				case "System.Boolean" : return OleDbType.Boolean ;
				case "System.Double" : return OleDbType.Double ;
				case "System.Byte" : return OleDbType.TinyInt ;
			}
			// Any type not listed, such as Guid, Single or byte[], throws, so a table with such a
			// column cannot have its statements generated here.
			throw(new NotImplementedException("OleDb Tipo de dato no implementado para OLEDB:" + tp.FullName));
        }

        #endregion 

        #endregion


       

        /// <summary>
		/// retorna el resultado de un query como un RecordSet (ADO)
		/// </summary>
		/// <param name="sql">sql</param>
		/// <returns>RecordSet</returns>
		public override ADODB.Recordset LeeRecordSet(string sql)
        {
            ADODB.Connection db = new ADODB.Connection();
            ADODB.Recordset rs = new ADODB.Recordset();
            db.Open (this.CadenaConexion,"","",-1);
            // The recordset opens its own connection from the string, not through db. Static
            // cursor with batch-optimistic locking; the final 1 is adCmdText.
            rs.Open (sql, this.CadenaConexion, ADODB.CursorTypeEnum.adOpenStatic, ADODB.LockTypeEnum.adLockBatchOptimistic , 1);
            db.Close();

            return rs;
        }
        /// <summary>
		/// retorna el resultado de un query como un Dataset (en realidad es un dataset de ADO mapeado en un OleDBDatasetCommand y actualizado con un adapter)
		/// </summary>
		/// <param name="sql">sql</param>
		/// <param name="datasetname">Nombre del dataset</param>
		/// <param name="tablename">Nombre de la tabla</param>
		/// <returns>retorna el resultado de un query como un Dataset</returns>
		public override DataSet MergeRecordSet(string sql, string datasetname, string tablename)
        {
            DataSet ds = new DataSet(datasetname) ;
            ADODB.Connection db = new ADODB.Connection();
            ADODB.Recordset rs = new ADODB.Recordset() ;
            OleDbDataAdapter da = new OleDbDataAdapter();
            db.Open(this.CadenaConexion, "", "", -1);
            rs.Open(sql, this.CadenaConexion, ADODB.CursorTypeEnum.adOpenDynamic, ADODB.LockTypeEnum.adLockBatchOptimistic, 1);
            // This Fill overload copies the ADO recordset into the named table. It reads rows from
            // the recordset and does not use a select command.
            da.Fill(ds, rs, tablename);
            db.Close();
             return(ds);
	        }
	




		/// <summary>
		/// Recupera distintos tipos de errores para dar una mayor información
		/// </summary>
		/// <param name="ex">Excepcion a analizar</param>
		protected override Exception  ArmaException(Exception ex)
        {
            if (ex is OleDbException)
            {
                OleDbException o = (OleDbException)ex;
                string msgs = o.ErrorCode.ToString() + " " + o.Message;
                // The raw message is looked up in "oledb.xml" to get a readable text; msgs, the
                // error code followed by the message, is passed as the fallback.
                msgs = this.MapeaError("oledb.xml", o.Message.Trim(), msgs);
                return   new EasyExcepcion(ex, msgs);
            }
     
            // Exceptions that are not OleDbException are returned as they are, without being
            // wrapped.
            return ex;

        }
    }
}
