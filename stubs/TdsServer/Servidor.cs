// Stand-in for SQL Server: a small TDS 7.4 listener bound to 127.0.0.1 that hands every statement
// to SQLite (Mono.Data.Sqlite), one SQLite connection per client. It answers only what the
// project's SqlServer class makes Mono's SqlClient send: PRELOGIN (no TLS), LOGIN7, SQL batches,
// sp_executesql, transaction requests and attention; no MARS, no other stored procedures.
// Start it as `mono TdsServer.exe <port> <file.db>` or in-process with new Servidor(port, file).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace TdsServer
{
	public class Servidor
	{
		private TcpListener escucha;
		private string archivo;

		public Servidor(int puerto,string archivo)
		{
			escucha = new TcpListener(IPAddress.Loopback,puerto);
			this.archivo = archivo;
		}

		public static void Main(string[] args)
		{
			new Servidor(int.Parse(args[0]),args[1]).Iniciar();
			Console.WriteLine("TdsServer en 127.0.0.1:" + args[0] + " sobre " + args[1]);
			Thread.Sleep(Timeout.Infinite);
		}

		public void Iniciar()
		{
			escucha.Start();
			Thread hilo = new Thread(Aceptar);
			hilo.IsBackground = true;
			hilo.Start();
		}

		public void Detener()
		{
			escucha.Stop();
		}

		private void Aceptar()
		{
			try
			{
				while(true)
				{
					Sesion sesion = new Sesion(escucha.AcceptTcpClient(),archivo);
					Thread hilo = new Thread(sesion.Atender);
					hilo.IsBackground = true;
					hilo.Start();
				}
			}
			catch(SocketException)
			{
				// Detener cerro la escucha
			}
		}
	}

	/// <summary>
	/// One client: reads its messages and writes the answer of each into salida, then sends it.
	/// </summary>
	class Sesion
	{
		private static long ultimaTransaccion;
		private static Regex opciones = new Regex(@"SET\s+(FMTONLY|NO_BROWSETABLE)\s+(ON|OFF)\s*;?",RegexOptions.IgnoreCase);
		private static Regex escala = new Regex(@",\s*(\d+)\s*\)");
		private Stream red;
		private SqliteConnection db;
		private MemoryStream salida = new MemoryStream();
		private BinaryWriter w;
		private byte[] transaccion = new byte[8];

		public Sesion(TcpClient cliente,string archivo)
		{
			red = cliente.GetStream();
			db = new SqliteConnection("Data Source=" + archivo);
			w = new BinaryWriter(salida);
		}

		public void Atender()
		{
			try
			{
				db.Open();
				byte tipo;
				byte[] msg;
				while((msg = Leer(out tipo)) != null)
				{
					switch(tipo)
					{
						case 0x12:
							// VERSION (offset 11, 6 bytes) and ENCRYPTION (offset 17, 1 byte): 2, not supported
							w.Write(new byte[]{0x00,0,11,0,6,0x01,0,17,0,1,0xFF,16,0,0,0,0,0,2});
							break;
						case 0x10:
							Login();
							break;
						case 0x01:
							int inicio = BitConverter.ToInt32(msg,0);
							Ejecutar(Encoding.Unicode.GetString(msg,inicio,msg.Length - inicio),new List<SqliteParameter>(),0xFD,0);
							break;
						case 0x03:
							Rpc(msg);
							break;
						case 0x0E:
							Transaccion(msg);
							break;
						default:
							// attention: the request was cancelled
							Done(0xFD,0x20,0,0);
							break;
					}
					Enviar();
				}
			}
			catch(IOException)
			{
				// el cliente cerro la conexion
			}
			finally
			{
				db.Close();
				red.Close();
			}
		}

		/// <summary>Reads one whole message (all its packets); null when the client is gone.</summary>
		private byte[] Leer(out byte tipo)
		{
			MemoryStream msg = new MemoryStream();
			byte[] cabecera = new byte[8];
			do
			{
				tipo = 0;
				if(!LeerTodo(cabecera))
				{
					return(null);
				}
				tipo = cabecera[0];
				byte[] datos = new byte[(cabecera[2] << 8 | cabecera[3]) - 8];
				if(!LeerTodo(datos))
				{
					return(null);
				}
				msg.Write(datos,0,datos.Length);
			}
			while((cabecera[1] & 0x01) == 0);
			return(msg.ToArray());
		}

		private bool LeerTodo(byte[] b)
		{
			int leidos = 0;
			while(leidos < b.Length)
			{
				int n = red.Read(b,leidos,b.Length - leidos);
				if(n <= 0)
				{
					return(false);
				}
				leidos += n;
			}
			return(true);
		}

		/// <summary>Sends salida as tabular result packets of at most 4096 bytes.</summary>
		private void Enviar()
		{
			byte[] datos = salida.ToArray();
			salida.SetLength(0);
			int pos = 0;
			byte numero = 1;
			do
			{
				int n = Math.Min(4088,datos.Length - pos);
				byte fin = (byte)(pos + n == datos.Length ? 1 : 0);
				byte[] paquete = new byte[n + 8];
				Array.Copy(new byte[]{0x04,fin,(byte)((n + 8) >> 8),(byte)(n + 8),0,0,numero++,0},paquete,8);
				Array.Copy(datos,pos,paquete,8,n);
				red.Write(paquete,0,paquete.Length);
				pos += n;
			}
			while(pos < datos.Length);
		}

		private void Login()
		{
			byte[] programa = Encoding.Unicode.GetBytes("TdsServer");
			w.Write((byte)0xAD);
			w.Write((short)(10 + programa.Length));
			w.Write(new byte[]{1,0x74,0,0,4,(byte)(programa.Length / 2)});
			w.Write(programa);
			w.Write(new byte[]{1,0,0,0});
			// collation, LCID 0x0409
			w.Write(new byte[]{0xE3,8,0,7,5,0x09,0x04,0xD0,0x00,0x34,0});
			Done(0xFD,0,0,0);
		}

		private void Done(byte token,int estado,int comando,long filas)
		{
			w.Write(token);
			w.Write((short)estado);
			w.Write((short)comando);
			w.Write(filas);
		}

		private void Error(Exception ex)
		{
			string m = ex.Message;
			int numero = m.Contains("UNIQUE constraint") ? 2627 : m.Contains("no such table") ? 208 : 50000;
			byte[] texto = Encoding.Unicode.GetBytes(m);
			w.Write((byte)0xAA);
			w.Write((short)(14 + texto.Length));
			w.Write(numero);
			w.Write(new byte[]{1,16});
			w.Write((short)m.Length);
			w.Write(texto);
			w.Write(new byte[]{0,0});
			w.Write(1);
		}

		/// <summary>
		/// sp_executesql (FF FF 0A 00): the statement, its declarations, then the values by name.
		/// </summary>
		private void Rpc(byte[] msg)
		{
			int p = BitConverter.ToInt32(msg,0) + 6;
			string sql = null;
			List<SqliteParameter> parametros = new List<SqliteParameter>();
			for(int i = 0; p < msg.Length; i++)
			{
				string nombre = Encoding.Unicode.GetString(msg,p + 1,msg[p] * 2);
				p += msg[p] * 2 + 2;
				object valor = LeerValor(msg,ref p);
				if(i == 0)
				{
					sql = (string)valor;
				}else if(i > 1)
				{
					parametros.Add(new SqliteParameter(nombre,valor ?? DBNull.Value));
				}
			}
			Ejecutar(sql,parametros,0xFF,1);
			Done(0xFE,0,0,0);
		}

		/// <summary>Reads a parameter's TYPE_INFO and value; null for NULL.</summary>
		private object LeerValor(byte[] m,ref int p)
		{
			byte tipo = m[p++];
			if(tipo == 0xE7)
			{
				int maximo = BitConverter.ToUInt16(m,p);
				p += 7;
				if(maximo == 0xFFFF)
				{
					MemoryStream texto = new MemoryStream();
					// PLP: total length, then chunks until one of length 0
					bool nulo = BitConverter.ToInt64(m,p) == -1;
					p += 8;
					for(int n; !nulo && (n = BitConverter.ToInt32(m,p)) != 0; p += n)
					{
						p += 4;
						texto.Write(m,p,n);
					}
					p += nulo ? 0 : 4;
					return(nulo ? null : Encoding.Unicode.GetString(texto.ToArray()));
				}
				int largo = BitConverter.ToUInt16(m,p);
				p += 2;
				if(largo == 0xFFFF)
				{
					return(null);
				}
				p += largo;
				return(Encoding.Unicode.GetString(m,p - largo,largo));
			}
			// NUMERICN and DECIMALN carry precision and scale after the maximum length
			bool numerico = tipo == 0x6C || tipo == 0x6A;
			byte escala = numerico ? m[p + 2] : (byte)0;
			p += numerico ? 3 : 1;
			int l = m[p++];
			p += l;
			int v = p - l;
			if(l == 0)
			{
				return(null);
			}
			switch(tipo)
			{
				case 0x6C:
				case 0x6A:
					return(new decimal(BitConverter.ToInt32(m,v + 1),l > 5 ? BitConverter.ToInt32(m,v + 5) : 0,l > 9 ? BitConverter.ToInt32(m,v + 9) : 0,m[v] == 0,escala));
				case 0x6F:
					return(new DateTime(1900,1,1).AddDays(BitConverter.ToInt32(m,v)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(m,v + 4) * 10 / 3.0)));
				case 0x6D:
					return(l == 8 ? BitConverter.ToDouble(m,v) : BitConverter.ToSingle(m,v));
			}
			// INTN and BITN
			return(l == 8 ? BitConverter.ToInt64(m,v) : l == 4 ? BitConverter.ToInt32(m,v) : l == 2 ? BitConverter.ToInt16(m,v) : m[v]);
		}

		/// <summary>
		/// Begin (5), commit (7) or rollback (8), each answered with its ENVCHANGE.
		/// </summary>
		private void Transaccion(byte[] msg)
		{
			int tipo = BitConverter.ToUInt16(msg,BitConverter.ToInt32(msg,0));
			try
			{
				new SqliteCommand(tipo == 5 ? "BEGIN" : tipo == 7 ? "COMMIT" : "ROLLBACK",db).ExecuteNonQuery();
				if(tipo == 5)
				{
					transaccion = BitConverter.GetBytes(Interlocked.Increment(ref ultimaTransaccion));
					w.Write(new byte[]{0xE3,11,0,8,8});
					w.Write(transaccion);
					w.Write((byte)0);
				}else
				{
					w.Write(new byte[]{0xE3,11,0,(byte)(tipo == 7 ? 9 : 10),0,8});
					w.Write(transaccion);
				}
				Done(0xFD,0,0,0);
			}
			catch(Exception ex)
			{
				Error(ex);
				Done(0xFD,2,0,0);
			}
		}

		/// <summary>
		/// Runs one statement. With SET FMTONLY ON (the command builder's schema query) it answers
		/// the columns with their table and key columns, and no rows.
		/// </summary>
		private void Ejecutar(string sql,List<SqliteParameter> parametros,byte fin,int mas)
		{
			bool esquema = sql.ToUpper().Contains("FMTONLY ON");
			try
			{
				using(SqliteCommand cmd = new SqliteCommand(opciones.Replace(sql,""),db))
				{
					cmd.Parameters.AddRange(parametros.ToArray());
					using(SqliteDataReader r = cmd.ExecuteReader(esquema ? CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo : CommandBehavior.Default))
					{
						if(r.FieldCount == 0)
						{
							int filas = r.RecordsAffected;
							Done(fin,mas | (filas < 0 ? 0 : 0x10),0,Math.Max(filas,0));
						}else
						{
							Resultado(r,esquema ? r.GetSchemaTable() : null,fin,mas);
						}
					}
				}
			}
			catch(Exception ex)
			{
				Error(ex);
				Done(fin,mas | 2,0,0);
			}
		}

		private void Resultado(SqliteDataReader r,DataTable esquema,byte fin,int mas)
		{
			int n = r.FieldCount;
			List<object[]> filas = new List<object[]>();
			while(esquema == null && r.Read())
			{
				object[] fila = new object[n];
				r.GetValues(fila);
				filas.Add(fila);
			}
			byte[] tipos = new byte[n];
			byte[] escalas = new byte[n];
			w.Write((byte)0x81);
			w.Write((short)n);
			for(int i = 0; i < n; i++)
			{
				string declarado = r.GetDataTypeName(i) ?? "";
				tipos[i] = Tipo(declarado.ToUpper(),filas,i);
				Match m = escala.Match(declarado);
				escalas[i] = (byte)(m.Success ? int.Parse(m.Groups[1].Value) : 0);
				// nullable and updatable; identity for an autoincrement column
				bool identidad = esquema != null && true.Equals(esquema.Rows[i]["IsAutoIncrement"]);
				w.Write(0);
				w.Write((short)(identidad ? 0x19 : 0x09));
				switch(tipos[i])
				{
					case 0xE7:
						w.Write(new byte[]{0xE7,0x40,0x1F,0x09,0x04,0xD0,0x00,0x34});
						break;
					case 0x6C:
						w.Write(new byte[]{0x6C,17,38,escalas[i]});
						break;
					case 0x38:
						w.Write(new byte[]{0x26,4});
						break;
					default:
						w.Write(new byte[]{tipos[i] == 0x7F ? (byte)0x26 : tipos[i],tipos[i] == 0x68 ? (byte)1 : (byte)8});
						break;
				}
				Nombre(r.GetName(i),false);
			}
			if(esquema != null)
			{
				Tablas(esquema);
			}
			foreach(object[] fila in filas)
			{
				w.Write((byte)0xD1);
				for(int i = 0; i < n; i++)
				{
					Valor(tipos[i],escalas[i],fila[i]);
				}
			}
			Done(fin,mas | 0x10,0xC1,filas.Count);
		}

		/// <summary>
		/// The TDS type of a column: 38 int, 7F bigint, 6D float, 68 bit, 6F datetime, 6C numeric,
		/// E7 nvarchar; from the declared type, else from the first value.
		/// </summary>
		private static byte Tipo(string declarado,List<object[]> filas,int i)
		{
			if(declarado.Contains("BIGINT")) return(0x7F);
			if(declarado.Contains("INT")) return(0x38);
			if(declarado.Contains("CHAR") || declarado.Contains("TEXT")) return(0xE7);
			if(declarado.Contains("DEC") || declarado.Contains("NUM") || declarado.Contains("MONEY")) return(0x6C);
			if(declarado.Contains("DATE") || declarado.Contains("TIME")) return(0x6F);
			if(declarado.Contains("BIT") || declarado.Contains("BOOL")) return(0x68);
			if(declarado.Contains("REAL") || declarado.Contains("FLOA") || declarado.Contains("DOUB")) return(0x6D);
			foreach(object[] fila in filas)
			{
				// an expression such as count(*) comes back as int, as on SQL Server
				if(fila[i] is long) return(0x38);
				if(fila[i] is double) return(0x6D);
				if(fila[i] != null && !(fila[i] is DBNull)) break;
			}
			return(0xE7);
		}

		/// <summary>TABNAME and COLINFO: the base table, and each column's table and key status.</summary>
		private void Tablas(DataTable esquema)
		{
			string tabla = "";
			foreach(DataRow c in esquema.Rows)
			{
				tabla = c["BaseTableName"] as string ?? tabla;
			}
			w.Write((byte)0xA4);
			w.Write((short)(3 + tabla.Length * 2));
			w.Write((byte)1);
			Nombre(tabla,true);
			w.Write((byte)0xA5);
			w.Write((short)(3 * esquema.Rows.Count));
			for(int i = 0; i < esquema.Rows.Count; i++)
			{
				bool expresion = string.IsNullOrEmpty(esquema.Rows[i]["BaseTableName"] as string);
				w.Write(new byte[]{(byte)(i + 1),(byte)(expresion ? 0 : 1),(byte)((true.Equals(esquema.Rows[i]["IsKey"]) ? 8 : 0) | (expresion ? 4 : 0))});
			}
		}

		private void Nombre(string nombre,bool largo)
		{
			if(largo)
			{
				w.Write((short)nombre.Length);
			}else
			{
				w.Write((byte)nombre.Length);
			}
			w.Write(Encoding.Unicode.GetBytes(nombre));
		}

		private void Valor(byte tipo,byte escala,object v)
		{
			bool nulo = v == null || v is DBNull;
			if(tipo == 0xE7)
			{
				byte[] texto = nulo ? new byte[0] : Encoding.Unicode.GetBytes(Convert.ToString(v,CultureInfo.InvariantCulture));
				w.Write((short)(nulo ? -1 : texto.Length));
				w.Write(texto);
				return;
			}
			if(nulo)
			{
				w.Write((byte)0);
				return;
			}
			switch(tipo)
			{
				case 0x38:
					w.Write((byte)4);
					w.Write(Convert.ToInt32(v));
					break;
				case 0x7F:
					w.Write((byte)8);
					w.Write(Convert.ToInt64(v));
					break;
				case 0x6D:
					w.Write((byte)8);
					w.Write(Convert.ToDouble(v));
					break;
				case 0x68:
					w.Write((byte)1);
					w.Write(Convert.ToBoolean(v));
					break;
				case 0x6F:
					// days since 1900-01-01 and 1/300 seconds
					DateTime f = Convert.ToDateTime(v,CultureInfo.InvariantCulture);
					w.Write((byte)8);
					w.Write((f.Date - new DateTime(1900,1,1)).Days);
					w.Write((int)Math.Round(f.TimeOfDay.TotalMilliseconds * 0.3));
					break;
				case 0x6C:
					// sign (1 positive), then the magnitude at the column's scale, 16 bytes
					decimal d = Convert.ToDecimal(v,CultureInfo.InvariantCulture);
					int[] bits = decimal.GetBits(decimal.Truncate(Math.Abs(Math.Round(d,escala)) * (decimal)Math.Pow(10,escala)));
					w.Write(new byte[]{17,(byte)(d < 0 ? 0 : 1)});
					w.Write(bits[0]);
					w.Write(bits[1]);
					w.Write(bits[2]);
					w.Write(0);
					break;
			}
		}
	}
}
