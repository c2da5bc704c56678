/*
 * Runs one create-if-missing, insert, change, delete and read-back cycle on CLIENTES through
 * SqlServer and Db2 via the shared BaseDatos routine Clientes, then lists the table through
 * OleDb's ADODB recordset; an EasyExcepcion ends Main and prints its message and its inner
 * exception's.
 */
using System;
using System.Data;
using ValdaLor.AccesoBaseDatos;
using ValdaLor.Excepciones;

namespace Ejemplo
{
	/// <summary>
	/// Ejemplo de uso: graba, cambia, borra y recupera clientes por SqlServer y Db2, y lee un
	/// recordset por OleDb.
	/// </summary>
	class Programa
	{
		static void Main()
		{
			try
			{
				SqlServer sql = new SqlServer();
				sql.KeyName = "SQL";
				Clientes(sql);
				Db2 db2 = new Db2();
				db2.KeyName = "DB2";
				Clientes(db2);

				OleDb oledb = new OleDb();
				oledb.KeyName = "OLEDB";
				ADODB.Recordset rs = oledb.LeeRecordSet("select ID, NOMBRE from CLIENTES order by ID");
				Console.WriteLine("OleDb.LeeRecordSet:");
				for(; !rs.EOF; rs.MoveNext())
				{
					Console.WriteLine("  " + rs.Fields[0].Value + " " + rs.Fields[1].Value);
				}
			}catch(EasyExcepcion ex)
			{
				Console.WriteLine(ex.Message);
				Console.WriteLine(ex.InnerException.Message);
			}
		}

		static void Clientes(BaseDatos bd)
		{
			Console.WriteLine(bd.GetType().Name + ":");
			DataTable dt = new DataTable("CLIENTES");
			try
			{
				// With no select set, this reads the whole table named by dt; the catch takes any
				// failure to mean the table is missing and creates it.
				bd.RecuperarTabla(dt);
			}catch(EasyExcepcion)
			{
				bd.EjecutarNoQuery(bd.CrearComando("create table CLIENTES (ID int not null primary key, NOMBRE varchar(40) not null)",CommandType.Text));
			}
			bd.EjecutarNoQuery(bd.CrearComando("delete from CLIENTES",CommandType.Text));
			dt = new DataTable("CLIENTES");
			bd.RecuperarTabla(dt);
			// Rows.Find below needs the key, and the one-argument GrabarTabla fails without it.
			dt.PrimaryKey = new DataColumn[]{dt.Columns["ID"]};
			dt.Rows.Add(1,"Ana");
			dt.Rows.Add(2,"Beto");
			dt.Rows.Add(3,"Carla");
			bd.GrabarTabla(dt,true,true,true);

			dt.Rows.Find(2)["NOMBRE"] = "Beto Bis";
			dt.Rows.Find(3).Delete();
			bd.GrabarTabla(dt);

			dt = new DataTable("CLIENTES");
			bd.RecuperarTabla(dt);
			foreach(DataRow dr in dt.Rows)
			{
				Console.WriteLine("  " + dr["ID"] + " " + dr["NOMBRE"]);
			}
			// Prints 2: Ana and Beto Bis remain after Carla is deleted.
			Console.WriteLine("  clientes: " + bd.EjecutarEscalar(bd.CrearComando("select count(*) from CLIENTES",CommandType.Text)));
		}
	}
}
