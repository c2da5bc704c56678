/*
 * Gives every database provider one set of members for reading and writing DataTables and for
 * running commands, while a subclass supplies the provider-specific connections, commands,
 * parameters and execution. The connection string is looked up from Aplicacion and KeyName, and
 * callers may preset select, insert, update and delete commands and a shared transaction before
 * calling the subclass methods. GrabarTabla(dt) forwards to the provider overload with hand-built
 * commands. GrabarFilaAFila instead fills each changed row's values into those commands and runs
 * them one by one through EjecutarNoQuery. MapeaError turns an error code into a message read from
 * an XML mapping file.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace ValdaLor.AccesoBaseDatos
{
	abstract public class BaseDatos
	{
		/// <summary>
		/// Together with aplicacion, names the parameter that CadenaConexion looks up.
		/// </summary>
		private string keyname = "";
		private IDbCommand comandoselect = null;
		private IDbCommand comandoinsert = null;
		private IDbCommand comandoupdate = null;
		private IDbCommand comandodelete = null;
		private string cadenaconexion = null;
		private string aplicacion = "";
		/// <summary>
		/// When set, subclass methods run on this transaction's connection and leave commit and
		/// close to the caller; when null, each call opens its own connection.
		/// </summary>
		private IDbTransaction transaccion = null;
		private bool usarCommandBuilder = true;
		private bool usarLocalTran = false;
		private bool grabarfilaafila = false;
		/// <summary>
		/// Prepended to table names with no separator added, so it must carry its own (Owner
		/// "ventas." and table "Clientes" give "ventas.Clientes").
		/// </summary>
		private string owner = "";
		public string CadenaConexion
		{
			get
			{
				// Looked up again on every read; the field only keeps the last value.
				cadenaconexion = ValdaLor.Util.AccessPoint.GetParametro(aplicacion,keyname);
				return (cadenaconexion);
			}
		}
		public bool UsarCommandBuilder
		{
			get{return(usarCommandBuilder);}
			set{usarCommandBuilder = value;}
		}
		public string Owner
		{
			get{return(owner);}
			set{owner = value;}
		}
		public bool UsarLocalTran
		{
			get{return(usarLocalTran);}
			set{usarLocalTran = value;}
		}
		public bool GrabarFilaPorFila
		{
			get{return(grabarfilaafila);}
			set{grabarfilaafila = value;}
		}
		public string KeyName
		{
			get{return(keyname);}
			set{keyname = value;}
		}
		/// <summary>
		/// Aplicacion a ser usada para seleccionar la cadena de conexion
		/// </summary>
		public string Aplicacion
		{
			set{aplicacion = value;}
			get{return(aplicacion);}
		}
		public IDbCommand ComandoSelect
		{
			set{comandoselect = value;}
			get{return(comandoselect);}
		}
		public IDbCommand ComandoInsert
		{
			get{return(comandoinsert);}
			set{comandoinsert = value;}
		}
		public IDbCommand ComandoUpdate
		{
			get{return(comandoupdate);}
			set{comandoupdate = value;}
		}
		public IDbCommand ComandoDelete
		{
			get{return(comandodelete);}
			set{comandodelete = value;}
		}
		public IDbTransaction Transaccion
		{
			get{return(transaccion);}
			set{transaccion = value;}
		}

		#region Metodos Genericos
		protected IDbCommand CrearComandoSeleccionarTodos(string TableName)
		{
			// Example: Owner "" and TableName "Pedidos" give "select * from Pedidos".
			return(CrearComando("select * from "+Owner+TableName,CommandType.Text));
		}

		virtual public void AgregarParametroAComando(IDbCommand cmd,string name,object valor,string tipo,int size)
		{
			// Shorthand for an input parameter.
			AgregarParametroAComando(cmd,name,valor,tipo,size,ParameterDirection.Input);
		}
		public void GrabarTabla(DataTable dt)
		{

			// Siempre usamos los eventos update tradicionales
			bool usarCommandBuilderAnterior = UsarCommandBuilder;
			// Forces hand-built commands for this call and restores the caller's setting
			// afterwards, also when the overload throws.
			UsarCommandBuilder = false;
			try
			{
				GrabarTabla(dt,true,true,true);
			}
			finally
			{
				UsarCommandBuilder = usarCommandBuilderAnterior;
			}
		}

		virtual public object ValorParametro(IDbCommand cmd,string nombre)
		{
			// Finds the position by name. A name that is not in the collection gives -1, which is
			// passed on unchanged to the provider overload.
			return(ValorParametro(cmd,cmd.Parameters.IndexOf(nombre)));
		}

		public void CommitTransaction(IDbTransaction tran)
		{
			tran.Commit();
			tran = null;
			// Clearing Transaccion makes later calls open their own connections again.
			Transaccion = null;
		}
		//Maneja Recordsets OLEDB
		virtual public ADODB.Recordset LeeRecordSet(string sql) 
		{
			throw new NotImplementedException("Metodo no Implementado para el proveedor solo funciona con OLEDB");
		}

		//Combina cosas en un dataset a partir de un recordset
		virtual public DataSet MergeRecordSet(string sql,string datasetname,string tablename)
		{
			throw new NotImplementedException("Metodo no Implementado para el proveedor solo funciona con OLEDB");
		}


		/// <summary>
		/// Deleted rows have no Current version and reading one throws, so their Original values
		/// are used instead.
		/// </summary>
		object ObtieneValor(DataRow dr,string name)
		{
			object valor = null;
			if(dr.RowState == DataRowState.Deleted)
			{
				valor = dr[name,DataRowVersion.Original];
			}
			else
			{
				valor = dr[name];
			}
			return valor;
		}

		//Este metodo se maneja manualmente pues el CommandBuilder no genera bien los paproametros de Update
		public void GrabarFilaAFila(DataTable dt,IDbCommand comandoIn, IDbCommand comandoUp, IDbCommand comandoDel)
		{
			// The command is chosen from each row's state and filled from parameters named
			// "@"+column, as MakeInsert and MakeUpdate name them. Columns with no matching
			// parameter are skipped. Each row runs separately through EjecutarNoQuery, which picks
			// its own connection and transaction.
			IDbCommand comando = comandoIn;
	
			foreach(DataRow dr in dt.Rows)
			{
				if(dr.RowState == DataRowState.Added)
				{
					comando = comandoIn;
				}
				if(dr.RowState == DataRowState.Deleted)
				{
					comando = comandoDel;
				}
				if(dr.RowState == DataRowState.Modified)
				{
					comando = comandoUp;
				}
				// Unchanged rows keep whatever command the previous row picked but are never
				// executed.
				if(dr.RowState != DataRowState.Unchanged)
				{
					foreach(DataColumn dc in dt.Columns)
					{
						string name = "@" + dc.ColumnName;
						int indice = 0;
						indice = comando.Parameters.IndexOf(name);
						if(indice > -1)
						{
							IDbDataParameter param = comando.Parameters[indice] as IDbDataParameter;
							param.Value = ObtieneValor(dr,dc.ColumnName);
						}
						// @PK takes the original value, as MakeWhere does for the adapter, so a
						// Modified row whose key changed is found under its old key.
						indice = comando.Parameters.IndexOf("@PK"+dc.ColumnName);
						if(indice > -1)
						{
							IDbDataParameter param = comando.Parameters[indice] as IDbDataParameter;
							param.Value = dr[dc.ColumnName,DataRowVersion.Original];
						}
					}
					// Runs once per changed row, in the table's row order.
					EjecutarNoQuery(comando);
				}
			}
		}
		/// <summary>
		/// Hook used whenever an error is wrapped; the base returns the exception as it is.
		/// </summary>
		virtual protected Exception ArmaException(Exception ex)
		{
			return(ex);
		}

		/// <summary>
		/// Returns mensajeOriginal whenever no mapping applies: the file is missing, the code is
		/// not found, or reading fails. Each of these cases writes a warning to the event log.
		/// MAPFILE must end with a path separator, because the file name is appended to it
		/// directly.
		/// </summary>
		virtual protected string MapeaError(string archivo,string codigo,string mensajeOriginal)
		{
			string mensaje = mensajeOriginal;

			string path = System.Configuration.ConfigurationSettings.AppSettings["MAPFILE"];
			if(path == null)
			{
				path = System.Environment.SystemDirectory + @"\";
			}
			string fullname = path + archivo;
			try{
				if(File.Exists(fullname))
				{
				
					DataSet dsMapping = new DataSet ();

					XmlReaderSettings settings = new XmlReaderSettings();
					// DTDs are ignored and no resolver is set, so the file is read without
					// fetching external resources.
					settings.DtdProcessing = DtdProcessing.Ignore;
					settings.XmlResolver = null;
					using(XmlReader reader = XmlReader.Create(fullname,settings))
					{
						dsMapping.ReadXml (reader);
					}

					// codigo is placed between quotes in the filter expression, so its own quotes
					// are doubled.
					DataRow [] rows = dsMapping.Tables["Error"].Select("Codigo='"+codigo.Replace("'","''")+"'");

					if(rows.Length > 0)
					{
						// Only the first matching row is used when a code appears more than once.
						mensaje =  rows[0]["Descripcion"].ToString();
					}else
					{
						EventLog.WriteEntry("ValdaLor","No mesnaje para :"+codigo+" en : "+fullname,EventLogEntryType.Warning);
					}
				}else
				{
					EventLog.WriteEntry("ValdaLor","No existe :"+fullname,EventLogEntryType.Warning);
				}
			}catch(Exception ex)
			{
				EventLog.WriteEntry("ValdaLor","Error al leer el archivo de errores para :"+fullname +" Codigo :"+codigo+System.Environment.NewLine+ex.Message,EventLogEntryType.Warning);
			}
			return(mensaje);
		}
		#endregion

		#region Metodos Abstractos que deben definirse para cada base de datos
		/// <summary>
		/// Binds a parameter to a column so a data adapter fills it per row; version chooses
		/// between Current and Original values.
		/// </summary>
		abstract public void MapeaColumnaAParametroComando(IDbCommand cmd,string name,string columna,string tipo,DataRowVersion version);
		abstract public IDbTransaction CrearTransaccion();
		abstract public IDbConnection CrearConexion();
		abstract public IDbCommand CrearComando(string sql,CommandType tipo);
		abstract public void AgregarParametroAComando(IDbCommand cmd,string name,object valor,string tipo,int size,ParameterDirection direcccion);
		abstract public object ValorParametro(IDbCommand cmd,int pos);
		/// <summary>
		/// Graba una tabla en la abse de datos
		/// </summary>
		/// <param name="dt">Tabla a grabar</param>
		/// <param name="generarInsert">Genera un NewInsert en la base de datos</param>
		/// <param name="generarUpdate">Genera un NewUpdate en la base de datos</param>
		/// <param name="generarDelete">Genera un NewDelete en la base de datos</param>
		abstract public void GrabarTabla(DataTable dt,bool generarInsert,bool generarUpdate,bool generarDelete);
		/// <summary>
		/// Fills dt from ComandoSelect, or from a select of the whole table when none is set.
		/// </summary>
		abstract public void RecuperarTabla(DataTable dt);
		abstract public object EjecutarEscalar(IDbCommand comando);
		abstract public int EjecutarNoQuery(IDbCommand comando);
		abstract public IDataReader EjecutarReader(IDbCommand comando,CommandBehavior modo);
		#endregion

	}
}
