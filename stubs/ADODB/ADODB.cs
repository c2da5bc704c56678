// Stand-in for ADO (ADODB), which is COM and has no runtime here. Only what OleDb.LeeRecordSet and
// MergeRecordSet call, plus what a caller needs to read the recordset. The work is done by SQLite
// (Mono.Data.Sqlite): the OLE DB connection string loses its Provider and its Data Source names
// the SQLite file, whatever the provider.
using System.Collections.Generic;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace ADODB
{
	public enum CursorTypeEnum
	{
		adOpenDynamic = 2,
		adOpenStatic = 3
	}

	public enum LockTypeEnum
	{
		adLockBatchOptimistic = 4
	}

	public class Connection
	{
		private SqliteConnection conexion;

		internal static SqliteConnection Abrir(string cadena)
		{
			DbConnectionStringBuilder b = new DbConnectionStringBuilder();
			b.ConnectionString = cadena;
			b.Remove("Provider");
			SqliteConnection c = new SqliteConnection(b.ConnectionString);
			c.Open();
			return c;
		}

		public void Open(string ConnectionString,string UserID,string Password,int Options)
		{
			conexion = Abrir(ConnectionString);
		}

		public void Close()
		{
			conexion.Close();
		}
	}

	public class Field
	{
		public object Value { get; internal set; }
	}

	public class Recordset
	{
		private List<object[]> filas = new List<object[]>();
		private int posicion;

		/// <summary>
		/// Runs the query on its own connection, opened from activeConnection (a connection
		/// string), and keeps its rows.
		/// </summary>
		public void Open(object Source,object ActiveConnection,CursorTypeEnum CursorType,LockTypeEnum LockType,int Options)
		{
			using(SqliteConnection c = Connection.Abrir((string)ActiveConnection))
			using(SqliteCommand cmd = new SqliteCommand((string)Source,c))
			using(SqliteDataReader r = cmd.ExecuteReader())
			{
				while(r.Read())
				{
					object[] fila = new object[r.FieldCount];
					r.GetValues(fila);
					filas.Add(fila);
				}
			}
		}

		public int RecordCount
		{
			get{return(filas.Count);}
		}

		public bool EOF
		{
			get{return(posicion >= filas.Count);}
		}

		public void MoveNext()
		{
			posicion++;
		}

		public Field[] Fields
		{
			get
			{
				object[] fila = filas[posicion];
				Field[] campos = new Field[fila.Length];
				for(int i = 0; i < fila.Length; i++)
				{
					campos[i] = new Field{Value = fila[i]};
				}
				return(campos);
			}
		}
	}
}
