// Stand-in for IBM's DB2 client (IBM.Data.DB2) and a DB2 server: IBM's client is not served for
// net48/Mono here. Only the members that Db2.cs calls, plus those that the System.Data.Common base
// classes demand. Every statement is handed to SQLite (Mono.Data.Sqlite): the connection string's
// Database is the SQLite file; other keys (UID, PWD, ...) are accepted and ignored.
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace IBM.Data.DB2
{
	public enum DB2Type
	{
		SmallInt,
		Integer,
		BigInt,
		Real,
		Double,
		Float,
		Decimal,
		Timestamp,
		Char,
		VarChar
	}

	public class DB2Connection : DbConnection
	{
		internal SqliteConnection Sqlite = new SqliteConnection();
		private string cadena;

		public DB2Connection(string connectionString)
		{
			ConnectionString = connectionString;
		}

		public override string ConnectionString
		{
			get{return(cadena);}
			set
			{
				cadena = value;
				DbConnectionStringBuilder b = new DbConnectionStringBuilder();
				b.ConnectionString = value;
				Sqlite.ConnectionString = "Data Source=" + b["Database"];
			}
		}
		public override string Database { get{return(Sqlite.DataSource);} }
		public override string DataSource { get{return(Sqlite.DataSource);} }
		public override string ServerVersion { get{return(Sqlite.ServerVersion);} }
		public override ConnectionState State { get{return(Sqlite.State);} }
		public override void ChangeDatabase(string databaseName) { throw new NotSupportedException(); }
		public override void Open() { Sqlite.Open(); }
		public override void Close() { Sqlite.Close(); }

		public new DB2Transaction BeginTransaction()
		{
			return((DB2Transaction)BeginDbTransaction(IsolationLevel.Unspecified));
		}
		/// <summary>
		/// The isolation level is ignored: every transaction here is a deferred SQLite one, whereas
		/// IBM's provider applies the level asked for.
		/// </summary>
		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			return(new DB2Transaction(this));
		}
		protected override DbCommand CreateDbCommand()
		{
			DB2Command cmd = new DB2Command("");
			cmd.Connection = this;
			return(cmd);
		}
	}

	public class DB2Transaction : DbTransaction
	{
		private DB2Connection conexion;
		internal SqliteTransaction Sqlite;

		internal DB2Transaction(DB2Connection conn)
		{
			conexion = conn;
			// Deferred, as DB2's row locks let another connection write until this one does.
			Sqlite = conn.Sqlite.BeginTransaction(true);
		}
		protected override DbConnection DbConnection { get{return(conexion);} }
		public override IsolationLevel IsolationLevel { get{return(Sqlite.IsolationLevel);} }
		public override void Commit() { Sqlite.Commit(); }
		public override void Rollback() { Sqlite.Rollback(); }
	}

	public class DB2Parameter : DbParameter
	{
		public DB2Parameter()
		{
		}
		public DB2Parameter(string name,object value)
		{
			ParameterName = name;
			Value = value;
		}
		public DB2Type DB2Type { get; set; }
		public override DbType DbType { get; set; }
		public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
		public override bool IsNullable { get; set; }
		public override string ParameterName { get; set; }
		public override int Size { get; set; }
		public override string SourceColumn { get; set; }
		public override bool SourceColumnNullMapping { get; set; }
		public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;
		public override object Value { get; set; }
		public override void ResetDbType() { }
	}

	public class DB2ParameterCollection : DbParameterCollection
	{
		private ArrayList lista = new ArrayList();

		public override int Count { get{return(lista.Count);} }
		public override object SyncRoot { get{return(lista.SyncRoot);} }
		public override int Add(object value) { return(lista.Add(value)); }
		public override void AddRange(Array values) { lista.AddRange(values); }
		public override void Clear() { lista.Clear(); }
		public override bool Contains(object value) { return(lista.Contains(value)); }
		public override bool Contains(string value) { return(IndexOf(value) != -1); }
		public override void CopyTo(Array array,int index) { lista.CopyTo(array,index); }
		public override IEnumerator GetEnumerator() { return(lista.GetEnumerator()); }
		public override int IndexOf(object value) { return(lista.IndexOf(value)); }
		public override int IndexOf(string parameterName)
		{
			for(int i = 0; i < lista.Count; i++)
			{
				if(((DB2Parameter)lista[i]).ParameterName == parameterName)
				{
					return(i);
				}
			}
			return(-1);
		}
		public override void Insert(int index,object value) { lista.Insert(index,value); }
		public override void Remove(object value) { lista.Remove(value); }
		public override void RemoveAt(int index) { lista.RemoveAt(index); }
		public override void RemoveAt(string parameterName) { lista.RemoveAt(IndexOf(parameterName)); }
		protected override DbParameter GetParameter(int index) { return((DbParameter)lista[index]); }
		protected override DbParameter GetParameter(string parameterName) { return(GetParameter(IndexOf(parameterName))); }
		protected override void SetParameter(int index,DbParameter value) { lista[index] = value; }
		protected override void SetParameter(string parameterName,DbParameter value) { SetParameter(IndexOf(parameterName),value); }
	}

	/// <summary>
	/// Copies its parameters (name and value, DBNull as NULL) onto a SQLite command on the wrapped
	/// connection and transaction, then executes it there.
	/// </summary>
	public class DB2Command : DbCommand
	{
		private DB2ParameterCollection parametros = new DB2ParameterCollection();

		public DB2Command(string sql)
		{
			CommandText = sql;
		}
		public override string CommandText { get; set; }
		public override int CommandTimeout { get; set; }
		public override CommandType CommandType { get; set; } = CommandType.Text;
		public override bool DesignTimeVisible { get; set; }
		public override UpdateRowSource UpdatedRowSource { get; set; }
		protected override DbConnection DbConnection { get; set; }
		protected override DbParameterCollection DbParameterCollection { get{return(parametros);} }
		protected override DbTransaction DbTransaction { get; set; }
		/// <summary>
		/// Does nothing here; IBM's DB2Command tries to stop a running command.
		/// </summary>
		public override void Cancel() { }
		/// <summary>
		/// Does nothing here; IBM's provider prepares the statement on the server.
		/// </summary>
		public override void Prepare() { }
		protected override DbParameter CreateDbParameter() { return(new DB2Parameter()); }

		private SqliteCommand Sqlite()
		{
			// CommandType, CommandTimeout and each parameter's Direction are not passed on, so
			// every command runs as SQL text with SQLite's default timeout and no output values
			// come back, unlike IBM's DB2Command.
			SqliteCommand cmd = new SqliteCommand(CommandText,((DB2Connection)Connection).Sqlite);
			if(Transaction != null)
			{
				cmd.Transaction = ((DB2Transaction)Transaction).Sqlite;
			}
			foreach(DB2Parameter p in parametros)
			{
				cmd.Parameters.Add(new SqliteParameter(p.ParameterName,p.Value == null ? DBNull.Value : p.Value));
			}
			return(cmd);
		}
		public override int ExecuteNonQuery() { return(Sqlite().ExecuteNonQuery()); }
		public override object ExecuteScalar() { return(Sqlite().ExecuteScalar()); }
		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return(Sqlite().ExecuteReader(behavior)); }
	}

	public class DB2DataAdapter : DbDataAdapter
	{
		public DB2DataAdapter()
		{
		}
		public DB2DataAdapter(DB2Command selectCommand)
		{
			SelectCommand = selectCommand;
		}
	}

	/// <summary>
	/// The base class reads the select's schema (CommandBehavior.KeyInfo, which SQLite answers with
	/// BaseTableName and IsKey) and writes the commands with @pN markers.
	/// </summary>
	public class DB2CommandBuilder : DbCommandBuilder
	{
		protected override void ApplyParameterInfo(DbParameter parameter,DataRow row,StatementType statementType,bool whereClause) { }
		protected override string GetParameterName(int parameterOrdinal) { return("@p" + parameterOrdinal); }
		protected override string GetParameterName(string parameterName) { return("@" + parameterName); }
		protected override string GetParameterPlaceholder(int parameterOrdinal) { return(GetParameterName(parameterOrdinal)); }
		// Db2.cs hands the generated commands to the adapter itself, so no RowUpdating handler is needed.
		protected override void SetRowUpdatingHandler(DbDataAdapter adapter) { }
	}
}
