/*
 * Implements the database access members for DB2 through the IBM.Data.DB2 provider. Each execution
 * method uses Transaccion's connection when one is set. Otherwise it opens its own connection, and
 * for writes a local transaction, because the constructor turns UsarLocalTran on; it commits or
 * rolls that back and then closes the connection. GrabarTabla wires a data adapter from the
 * caller's commands or from generated ones: either a command builder over "select * from" the
 * table, or MakeInsert, MakeUpdate and MakeDelete built from the table's columns and primary key.
 * It then saves through the adapter or row by row. Write and read failures are rethrown as
 * EasyExcepcion tagged with KeyName and the table name.
 */
using System;
using System.Data;
using System.Collections;
using System.Text;
using IBM.Data.DB2;
using ValdaLor.Excepciones;

namespace ValdaLor.AccesoBaseDatos
{
	/// <summary>
	/// Acceso a D2 nativo
	/// </summary>
	public class Db2 : BaseDatos
	{

		public Db2()
		{
			// With this on, writes made outside Transaccion commit or roll back as one unit per
			// call.
			UsarLocalTran = true;
		}


		#region Metodos Abstractos
		public override IDbConnection CrearConexion()
		{
			// The connection is returned open, and the caller must close it.
			IDbConnection conn = new IBM.Data.DB2.DB2Connection(CadenaConexion);
			if (conn.State == ConnectionState.Closed)
			{
				conn.Open();
			}
			return (conn);

		}

		
		public override IDbCommand CrearComando(string sql,CommandType tipo)
		{
			DB2Command cmd = new DB2Command(sql);
			cmd.CommandType = tipo;
			return(cmd);
		}
		/// <summary>
		/// Takes no type name, so the parameter type comes from the provider's handling of the
		/// value; this overload does not override the base member.
		/// </summary>
		public void AgregarParametroAComando(IDbCommand cmd,string name,object valor,int size)
		{
			DB2Parameter param = new DB2Parameter(name,valor);
			param.Size = size;
			((DB2Command)cmd).Parameters.Add(param);
			
		}

		public override void AgregarParametroAComando(IDbCommand cmd,string name,object valor,string tipo,int size,ParameterDirection direccion)
		{
			DB2Parameter param= new DB2Parameter(name,valor);
			param.Size = size;
			param.Value = valor;
			param.Direction = direccion;
			// Throws NotImplementedException for type names that GetDB2Type does not map.
			param.DB2Type = GetDB2Type(tipo);
			((DB2Command)cmd).Parameters.Add(param);
		}

		public override object ValorParametro(IDbCommand cmd,int pos)
		{
			// Read output parameters here after execution; the position comes directly from the
			// caller or from the base name lookup.
			return (cmd.Parameters[pos] as DB2Parameter).Value;
		}
		public override void MapeaColumnaAParametroComando(IDbCommand cmd,string name,string columna,string tipo,DataRowVersion version)
		{
			DB2Parameter param= new DB2Parameter();
			param.SourceColumn = columna;
			param.ParameterName = name;
			param.DB2Type = GetDB2Type(tipo);
			param.SourceVersion= version;
			((DB2Command)cmd).Parameters.Add(param);
		}

		/// <summary>
		/// Caller-set commands take precedence; a missing command is generated only when its flag
		/// is true, so a null command with a false flag leaves that kind of change without a
		/// command. All four command properties are cleared at the end, even on failure.
		/// </summary>
		public override void GrabarTabla(DataTable dt,bool generarInsert,bool generarUpdate,bool generarDelete)
		{
			IBM.Data.DB2.DB2Connection conn = null;
			IBM.Data.DB2.DB2Transaction localTran = null;
			try
			{
				if(Transaccion == null)
				{
					// Creamos los objetos necesarios
					conn = new IBM.Data.DB2.DB2Connection(CadenaConexion);
					conn.Open();
					if(UsarLocalTran)
					{
						localTran = conn.BeginTransaction();
					}
				}else
				{
					// Transaccion must be a DB2 transaction whose connection is still open, or
					// these casts fail.
					conn = (IBM.Data.DB2.DB2Connection)Transaccion.Connection;
					localTran = (IBM.Data.DB2.DB2Transaction)Transaccion;
				}
				DB2Command comando = ComandoSelect as DB2Command;
				IBM.Data.DB2.DB2CommandBuilder commandBuilder = new DB2CommandBuilder();
				// Without the command builder this adapter stays bare and only gets the commands
				// attached below.
				IBM.Data.DB2.DB2DataAdapter da = new DB2DataAdapter();
				// Con Command Builder
				if(UsarCommandBuilder)
				{
					// The command builder derives the insert, update and delete commands from this
					// select's result metadata, so it needs a live connection and transaction.
					comando = CrearComandoSeleccionarTodos(dt.TableName) as DB2Command;
					comando.Connection = conn;
					comando.Transaction = localTran;
					da = new DB2DataAdapter(comando);
					commandBuilder.DataAdapter = da;
				}
				// Si no se proporciono el Command Lo generamos
				if(ComandoInsert == null)
				{
					// Si se indico generar el comando
					if(generarInsert)
					{
						// Lo creamos a mano 
						if(UsarCommandBuilder)
						{
								ComandoInsert = commandBuilder.GetInsertCommand();
					
						}else
						{
								ComandoInsert = MakeInsert(dt,Owner);
						}
					}
				}
				// Attaches the connection and transaction to generated and caller-supplied
				// commands alike.
				if(ComandoInsert != null)
				{
					ComandoInsert.Connection = conn;
					if(localTran != null)
					{
						ComandoInsert.Transaction = localTran;
					}
					da.InsertCommand = ComandoInsert as DB2Command;
				}
				// Si no se proporciono el Command Lo generamos
				if(ComandoUpdate == null)
				{
					// Si se indico generar el comando
					if(generarUpdate)
					{
						// Lo creamos a mano 
						if(UsarCommandBuilder)
						{
								ComandoUpdate = commandBuilder.GetUpdateCommand();
					
						}else
						{
								ComandoUpdate = MakeUpdate(dt,Owner);
						}
					}
				}
				if(ComandoUpdate != null)
				{
					ComandoUpdate.Connection = conn;
					if(localTran != null)
					{
						ComandoUpdate.Transaction = localTran;
					}
					da.UpdateCommand = ComandoUpdate as DB2Command;
				}

				// Si no se proporciono el Command Lo generamos
				if(ComandoDelete == null)
				{
					// Si se indico generar el comando
					if(generarDelete)
					{
						// Lo creamos a mano 
						if(UsarCommandBuilder)
						{
								ComandoDelete = commandBuilder.GetDeleteCommand();
					
						}else
						{
								ComandoDelete = MakeDelete(dt,Owner);
						}
					}
				}
				if(ComandoDelete != null)
				{
					ComandoDelete.Connection = conn;
					if(localTran != null)
					{
						ComandoDelete.Transaction = localTran;
					}
					da.DeleteCommand = ComandoDelete as DB2Command;
				}

				// The row-by-row path is taken only with hand-built commands; with the command
				// builder the adapter always does the saving.
				if(GrabarFilaPorFila && !UsarCommandBuilder)
				{
					GrabarFilaAFila(dt, ComandoInsert,ComandoUpdate,ComandoDelete);
				}else
				{
					// Intentamos actualizar
					da.Update(dt);
				}

				// En caso de que tengamos una transaccion local cerramos aqui
				if(Transaccion == null)
				{
					// Commits only a transaction opened here; a shared Transaccion is left for its
					// owner.
					if(localTran != null)
					{
						localTran.Commit();
					}
				}

			}catch(Exception ex)
			{
				// Deshacemos la Transaccion local
				if(Transaccion == null)
				{
					// Rolls back only its own transaction; the error is then wrapped with the key
					// and table name.
					if(localTran != null)
					{
						localTran.Rollback();
					}
				}
				// EN caso de error emite una excepcion
				throw new EasyExcepcion("["+KeyName+"-"+dt.TableName+"] Error al grabar los datos",ArmaException(ex));
			}finally
			{
				// Cerramos la conexion si no hay transaccion
				if(Transaccion == null)
				{
					// Only a connection opened here is closed; the shared one stays open for the
					// rest of the transaction.
					if(conn != null)
					{
						conn.Close();
						conn.Dispose();
					}
				}
				// Eliminaos los commandos asociados
				ComandoSelect = null;
				// Clearing these means the next call regenerates its commands, or the caller must
				// set them again.
				ComandoInsert = null;
				ComandoUpdate = null;
				ComandoDelete = null;
			}
		}

		/// <summary>
		/// Runs no local transaction even when UsarLocalTran is on, and lets provider errors
		/// through unwrapped.
		/// </summary>
		public override object EjecutarEscalar(IDbCommand comando)
		{
			IBM.Data.DB2.DB2Connection conn = null;
			object val = null;

			if(Transaccion == null)
			{
				// Creamos los objetos necesarios
				conn = new IBM.Data.DB2.DB2Connection(CadenaConexion);
				conn.Open();
			}else
			{
				conn = (IBM.Data.DB2.DB2Connection)Transaccion.Connection;
			}
			comando.Connection = conn;
			if(Transaccion != null)
			{
				comando.Transaction = Transaccion;
			}
			try
			{
				val = comando.ExecuteScalar();
			}
			finally
			{
				if(Transaccion == null)
				{
					conn.Close();
				}
			}
			return(val);
		}
		/// <summary>
		/// Returns the affected-row count reported by the provider, which is 0 if it fails before
		/// executing.
		/// </summary>
		public override int EjecutarNoQuery(IDbCommand comando)
		{
			IBM.Data.DB2.DB2Connection conn = null;
			IBM.Data.DB2.DB2Transaction transaction = null;
			
			int result = 0;
			try
			{
				if(Transaccion == null)
				{
					// Creamos los objetos necesarios
					conn = new IBM.Data.DB2.DB2Connection(CadenaConexion);
					if (conn.State == ConnectionState.Closed)
					{
						conn.Open();
					}
					if(UsarLocalTran)
					{
						transaction = conn.BeginTransaction();
					}
				}else
				{
					conn = (IBM.Data.DB2.DB2Connection)Transaccion.Connection;
					transaction = (IBM.Data.DB2.DB2Transaction)Transaccion;
				}
				comando.Connection = conn;
				if(transaction != null)
				{
					comando.Transaction = transaction;
				}
				result = comando.ExecuteNonQuery();
				if(Transaccion == null)
				{
					if(transaction != null)
					{
						transaction.Commit();
					}
				}
			}catch(Exception ex)
			{
				// Deshacemos la Transaccion local
				if(Transaccion == null)
				{
					if(transaction != null)
					{
						transaction.Rollback();
					}
				}
				// EN caso de error emite una excepcion
				throw new EasyExcepcion("["+KeyName+"] Error al ejecutar NoQuery",ArmaException(ex));
			}
			finally
			{
				// Cerramos la conexion si no hay transaccion
				if(Transaccion == null)
				{
					if(conn != null)
					{
						conn.Close();
						conn.Dispose();
					}
				}
			}
			return(result);
		}

		/// <summary>
		/// Always opens a new connection and never joins Transaccion; the caller must close the
		/// reader to release that connection.
		/// </summary>
		public override IDataReader EjecutarReader(IDbCommand comando,CommandBehavior modo)
		{
			IBM.Data.DB2.DB2Connection conn = null;
			IDataReader val = null;
			conn = new IBM.Data.DB2.DB2Connection(CadenaConexion);
			conn.Open();
			comando.Connection = conn;
			// The reader owns the connection: closing the reader closes it.
			try
			{
				val = comando.ExecuteReader(modo | CommandBehavior.CloseConnection);
			}
			catch
			{
				conn.Close();
				throw;
			}

			return(val);
		}
		/// <summary>
		/// Opens a connection, begins a transaction and stores it in Transaccion, so later calls
		/// run inside it until CommitTransaction clears it.
		/// </summary>
		public override IDbTransaction CrearTransaccion()
		{
			IDbConnection conn = new IBM.Data.DB2.DB2Connection(CadenaConexion);
			conn.Open();
			Transaccion = conn.BeginTransaction();
			return(Transaccion);
		}

		/// <summary>
		/// A preset ComandoSelect containing "*" is rewritten to list dt's existing columns.
		/// Example: "select * from T where A=1" with columns A and B becomes "select A,B from T
		/// where A=1". WHERE is found in an upper-cased copy, but the text is cut from the
		/// original.
		/// </summary>
		public override void RecuperarTabla(DataTable dt)
		{
			IBM.Data.DB2.DB2Connection conn = null;
			string sql = "";

			try
			{
				IDbCommand comando = ComandoSelect;

				// Si no tenemos un comando inicializado creamos un comando de Select basico
				if(comando == null)
				{
					comando = CrearComandoSeleccionarTodos(dt.TableName);
				}else
				{
					// En caso de tenerlo verificamos si tiene un comando *

					if(comando.CommandText.IndexOf("*") > 0)
					{
						if(dt.Columns.Count > 0)
						{
							// Si tiene un where lo salvamos
							string sqlResult = comando.CommandText.ToUpper();
							int pos = sqlResult.IndexOf("WHERE");
							int len = 0;
							if(pos != -1)
							{
								len = pos ;
							}else
							{
								len = sqlResult.Length;
							}
							string whereClause = comando.CommandText.Substring(len,comando.CommandText.Length-len);
							string columns = "";
							string pieceSQL = comando.CommandText.Substring(0,len);
							// The rewrite is skipped when a comma already appears before WHERE,
							// such as in "select *, x from T".
							if(pieceSQL.IndexOf(",",0,pieceSQL.Length)  == -1)
							{
								foreach(DataColumn dc in dt.Columns)
								{
									columns = columns+dc.ColumnName+",";
								}
								columns = columns.Substring(0,columns.Length-1);
								pieceSQL = pieceSQL.Replace("*",columns);
								comando.CommandText = pieceSQL+" "+whereClause;
							}
						}
					}
				}

				// Ahora verificamos si existe una transaccion
				if(Transaccion != null)
				{
					// Si es asi obtenemos la conexion de la transaccion y se le asigna al comando
					conn = (IBM.Data.DB2.DB2Connection)Transaccion.Connection; 
					comando.Connection = conn;
					comando.Transaction = Transaccion;
				}else
				{
					// De otra forma creamos una conexion localmente
					conn = new IBM.Data.DB2.DB2Connection(CadenaConexion);
					// This connection is left closed: the adapter's Fill opens it and closes it
					// again.
					comando.Connection = conn;
				}

				sql = comando.CommandText;

				// Seleccionamos los datos en la tabla
					IBM.Data.DB2.DB2DataAdapter da = new DB2DataAdapter(comando as DB2Command);
					if(Transaccion != null)
					{
						da.SelectCommand.Connection = (IBM.Data.DB2.DB2Connection)Transaccion.Connection;
						da.SelectCommand.Transaction = (IBM.Data.DB2.DB2Transaction)Transaccion;
					}
					// Llenamos la tabla
					da.Fill(dt);

			}catch(Exception ex)
			{
				// Emitimos excepcion
				throw new EasyExcepcion("["+KeyName+"-"+dt.TableName+"] Error al recuperar datos: "+sql,ArmaException(ex));
			}finally
			{
				// Si no tenemos una transaccion 
				if(conn != null)
				{
					// A shared transaction's connection is never closed here.
					if(Transaccion == null)
					{
						conn.Close();
						conn.Dispose();
						conn = null;
					}
				}
				// Cleared so the next call falls back to selecting the whole table unless a new
				// command is set.
				ComandoSelect = null;
			}

		}

		#endregion

		#region Metodos Privados y protegidos 
		private IDbCommand MakeInsert(DataTable dt,string owner)
		{
			StringBuilder sqlValores = new StringBuilder(" values(");
			StringBuilder sqlColumnas = new StringBuilder("(");
			Int32 contador = 0;

			ArrayList parametros = new ArrayList();
			
			DB2Parameter param = null;
			foreach(DataColumn dc in dt.Columns)
			{
				// No Paramos las columnas autonuericas
				if(!dc.AutoIncrement)
				{
					if(contador > 0)
					{
						sqlValores.Append(",");					
						sqlColumnas.Append(",");					
					}
					sqlValores.Append("@"+dc.ColumnName);
					sqlColumnas.Append(dc.ColumnName);
					contador ++;
					param= new DB2Parameter();
					param.ParameterName = "@"+dc.ColumnName;
					param.DB2Type = GetDB2Type(dc.DataType.FullName);
					param.SourceColumn = dc.ColumnName;
					param.SourceVersion = DataRowVersion.Current;
					param.IsNullable = dc.AllowDBNull;
					parametros.Add(param);
				}
			}
			sqlValores.Append(") ");
			sqlColumnas.Append(") ");

			string sqlInsert = "insert into "+owner+dt.TableName+sqlColumnas.ToString()+sqlValores.ToString();

			DB2Command comando = (DB2Command)CrearComando(sqlInsert,CommandType.Text);
			foreach(DB2Parameter p in parametros)
			{
				comando.Parameters.Add(p);
			}
			return(comando);
		}

		/// <summary>
		/// Filters on the primary key only, through MakeWhere, and throws ApplicationException when
		/// dt has no primary key.
		/// </summary>
		private IDbCommand MakeDelete(DataTable dt,string owner)
		{
			// Creamos un array list para almacenar los parametros del comando
			ArrayList parametros = new ArrayList();
			DB2Command comando = (DB2Command)CrearComando("delete from "+owner+dt.TableName+MakeWhere(dt,parametros),CommandType.Text);

			foreach(DB2Parameter p in parametros )
			{
				comando.Parameters.Add(p);
			}
			return(comando);
		}

		private IDbCommand MakeUpdate(DataTable dt,string owner)
		{
			StringBuilder sqlValores = new StringBuilder("update "+owner+dt.TableName+" set ");
			Int32 contador = 0;

			ArrayList parametros = new ArrayList();
			
			DB2Parameter param = null;
			foreach(DataColumn dc in dt.Columns)
			{
				// No Paramos las columnas autonuericas
				if(!dc.AutoIncrement)
				{
					if(contador > 0)
					{
						sqlValores.Append(" , ");					
					}
					sqlValores.Append(dc.ColumnName+" = @"+dc.ColumnName);
					contador ++;
					param= new DB2Parameter();
					param.ParameterName = "@"+dc.ColumnName;
					param.DB2Type = GetDB2Type(dc.DataType.FullName);
					param.SourceColumn = dc.ColumnName;
					param.SourceVersion = DataRowVersion.Current;
					parametros.Add(param);
				}
			}
			sqlValores.Append(MakeWhere(dt,parametros));
			DB2Command comando = (DB2Command)CrearComando(sqlValores.ToString(),CommandType.Text);
			foreach(DB2Parameter p in parametros)
			{
				comando.Parameters.Add(p);
			}
			return(comando);
		}

		private string MakeWhere	(DataTable dt,ArrayList parametros)
		{
			DB2Parameter param = null;


			StringBuilder s = new StringBuilder(" where ");
			DataColumn[] dcs = dt.PrimaryKey;

			if (dcs.Length == 0)
			{
				string err = "No existe informacion de claves primarias para la tabla: " + dt.TableName;
				throw new ApplicationException(err);
			}

			for (int i=0;i< dcs.Length;i++)
			{
				DataColumn dc = dcs[i];

				if (i>0)
				{
					s.Append( " AND ");
				}
				s.Append( dc.ColumnName + " = @PK" + dc.ColumnName);
				param= new DB2Parameter();
				param.ParameterName = "@PK"+dc.ColumnName;
				param.SourceColumn = dc.ColumnName;
				param.DB2Type = GetDB2Type(dc.DataType.FullName);
				param.SourceVersion = DataRowVersion.Original;
				parametros.Add(param);
			}
			return s.ToString();			
		}

		/// <summary>
		/// Maps a CLR type's full name to a DB2Type. Any other name, such as "System.Boolean",
		/// throws NotImplementedException, which stops MakeInsert, MakeUpdate and MakeDelete for
		/// that table.
		/// </summary>
		protected DB2Type GetDB2Type(string tp)
		{
			switch(tp)
			{
				case "System.Int16":
					return(DB2Type.SmallInt);
				case "System.Int32":
					return(DB2Type.Integer);
				case "System.Int64":
					return(DB2Type.BigInt);
				case "System.Single":
					return(DB2Type.Real);
				case "System.Double":
					return(DB2Type.Double);
				case "System.Float":
					return(DB2Type.Float);
				case "System.Decimal":
					return(DB2Type.Decimal);
				case "System.DateTime":
					return(DB2Type.Timestamp);
				case "System.Char":
					return(DB2Type.Char);
				case "System.String":
					return(DB2Type.VarChar);
			};
			
			throw(new NotImplementedException("GetDB2Type Tipo de dato no implementado para DB2:"+tp));
		}



		#endregion
	}
}
