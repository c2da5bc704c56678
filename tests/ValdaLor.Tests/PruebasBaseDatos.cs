/*
 * Runs the same tests against each provider: a subclass supplies the BaseDatos and two
 * provider-specific checks. Because xUnit builds a new instance per test, each test gets a fresh
 * BaseDatos and a rebuilt CLIENTES. The helpers go through the library's own methods; Nombres
 * returns rows as text such as "1=Ana;2=Beto;", and Cambiados gives the save tests a pending
 * update, delete and insert. Parallel runs are off because every test rewrites the same table.
 */
using System;
using System.Data;
using ValdaLor.AccesoBaseDatos;
using ValdaLor.Excepciones;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValdaLor.Tests
{
	/// <summary>
	/// The jobs of PLAN.md, run for each provider by a subclass. Each test starts from a table
	/// CLIENTES with the rows 1 Ana and 2 Beto, written through the provider itself.
	/// </summary>
	public abstract class PruebasBaseDatos
	{
		protected BaseDatos bd;

		protected abstract BaseDatos Crear();
		/// <summary>The provider's own AgregarParametroAComando(cmd,name,valor,size).</summary>
		protected abstract void AgregarParametro(IDbCommand cmd,string name,object valor);
		/// <summary>Checks the provider error inside a duplicate key's EasyExcepcion.</summary>
		protected abstract void VerificarClaveDuplicada(Exception inner);

		protected PruebasBaseDatos()
		{
			// Crear runs from this base constructor, before any subclass constructor body, so a
			// subclass can rely only on its field initializers there.
			bd = Crear();
			Ejecutar("drop table if exists CLIENTES");
			Ejecutar("create table CLIENTES (ID int not null primary key, NOMBRE varchar(40) not null, SALDO decimal(10,2) null, ALTA datetime null)");
			Ejecutar("insert into CLIENTES values (1,'Ana',10.5,'2026-01-02 03:04:05')");
			Ejecutar("insert into CLIENTES values (2,'Beto',20,null)");
		}

		protected int Ejecutar(string sql)
		{
			return(bd.EjecutarNoQuery(bd.CrearComando(sql,CommandType.Text)));
		}

		protected object Escalar(string sql)
		{
			return(bd.EjecutarEscalar(bd.CrearComando(sql,CommandType.Text)));
		}

		protected string Nombres()
		{
			DataTable dt = new DataTable("CLIENTES");
			// order by ID keeps the string stable, so tests can compare it whole.
			bd.ComandoSelect = bd.CrearComando("select ID, NOMBRE from CLIENTES order by ID",CommandType.Text);
			bd.RecuperarTabla(dt);
			string s = "";
			foreach(DataRow dr in dt.Rows)
			{
				s += dr["ID"] + "=" + dr["NOMBRE"] + ";";
			}
			return(s);
		}

		/// <summary>Loads CLIENTES; renames 1, deletes 2 and adds 3.</summary>
		protected DataTable Cambiados()
		{
			DataTable dt = new DataTable("CLIENTES");
			bd.RecuperarTabla(dt);
			dt.PrimaryKey = new DataColumn[]{dt.Columns["ID"]};
			dt.Rows.Find(1)["NOMBRE"] = "Ana Maria";
			dt.Rows.Find(2).Delete();
			// The 7.25 SALDO is read back only by the command-builder test; the caller-command
			// test inserts without SALDO.
			dt.Rows.Add(3,"Carla",7.25m,new DateTime(2026,3,4));
			return(dt);
		}

		[Fact]
		public void CrearConexionDevuelveLaConexionAbierta()
		{
			using(IDbConnection conn = bd.CrearConexion())
			{
				Assert.Equal(ConnectionState.Open,conn.State);
			}
		}

		[Fact]
		public void ComandoConParametrosDeAmbasFormas()
		{
			IDbCommand cmd = bd.CrearComando("select NOMBRE from CLIENTES where ID = @id and SALDO > @saldo",CommandType.Text);
			AgregarParametro(cmd,"@id",2);
			// Only Beto matches: ID 2 and SALDO 20 > 15, while Ana has 10.5.
			bd.AgregarParametroAComando(cmd,"@saldo",15m,"System.Decimal",0);
			Assert.Equal("Beto",bd.EjecutarEscalar(cmd));
			Assert.Equal(2,bd.ValorParametro(cmd,0));
			Assert.Equal(15m,bd.ValorParametro(cmd,"@saldo"));
		}

		[Fact]
		public void RecuperarTablaSinSelectConSelectYConAsterisco()
		{
			DataTable dt = new DataTable("CLIENTES");
			bd.RecuperarTabla(dt);
			Assert.Equal(2,dt.Rows.Count);
			// select * brings all four columns, and ALTA comes back as a DateTime.
			Assert.Equal(4,dt.Columns.Count);
			Assert.Equal(new DateTime(2026,1,2,3,4,5),dt.Select("ID = 1")[0]["ALTA"]);

			Assert.Equal("1=Ana;2=Beto;",Nombres());

			dt = new DataTable("CLIENTES");
			dt.Columns.Add("ID",typeof(int));
			dt.Columns.Add("NOMBRE",typeof(string));
			bd.ComandoSelect = bd.CrearComando("select * from CLIENTES where ID = 2",CommandType.Text);
			bd.RecuperarTabla(dt);
			// The table keeps only its two declared columns, although select * returns four.
			Assert.Equal(2,dt.Columns.Count);
			Assert.Single(dt.Rows);
			Assert.Equal("Beto",dt.Rows[0]["NOMBRE"]);
		}

		[Fact]
		public void GrabarTablaConCommandBuilder()
		{
			bd.GrabarTabla(Cambiados(),true,true,true);
			Assert.Equal("1=Ana Maria;3=Carla;",Nombres());
			Assert.Equal(7.25m,Convert.ToDecimal(Escalar("select SALDO from CLIENTES where ID = 3")));
		}

		[Fact]
		public void GrabarTablaConComandosArmados()
		{
			bd.GrabarTabla(Cambiados());
			Assert.Equal("1=Ana Maria;3=Carla;",Nombres());

			DataTable sinClave = new DataTable("CLIENTES");
			bd.RecuperarTabla(sinClave);
			// sinClave has no PrimaryKey set, so this save throws with the library's message as
			// inner exception, and UsarCommandBuilder still reads true afterwards.
			EasyExcepcion ex = Assert.Throws<EasyExcepcion>(() => bd.GrabarTabla(sinClave));
			Assert.Equal("No existe informacion de claves primarias para la tabla: CLIENTES",ex.InnerException.Message);
			Assert.True(bd.UsarCommandBuilder);
		}

		[Fact]
		public void GrabarFilaPorFilaBuscaLaClaveOriginal()
		{
			DataTable dt = Cambiados();
			// With the key of row 1 changed to 5, the row-by-row update must find the row by its
			// original ID 1, giving "3=Carla;5=Ana Maria;".
			dt.Rows.Find(1)["ID"] = 5;
			bd.UsarCommandBuilder = false;
			bd.GrabarFilaPorFila = true;
			bd.GrabarTabla(dt,true,true,true);
			Assert.Equal("3=Carla;5=Ana Maria;",Nombres());
		}

		[Fact]
		public void GrabarTablaConComandosDelLlamador()
		{
			DataTable dt = Cambiados();
			IDbCommand cmd = bd.CrearComando("update CLIENTES set NOMBRE = @nombre where ID = @id",CommandType.Text);
			bd.MapeaColumnaAParametroComando(cmd,"@nombre","NOMBRE","System.String",DataRowVersion.Current);
			bd.MapeaColumnaAParametroComando(cmd,"@id","ID","System.Int32",DataRowVersion.Original);
			bd.ComandoUpdate = cmd;
			cmd = bd.CrearComando("delete from CLIENTES where ID = @id",CommandType.Text);
			bd.MapeaColumnaAParametroComando(cmd,"@id","ID","System.Int32",DataRowVersion.Original);
			bd.ComandoDelete = cmd;
			cmd = bd.CrearComando("insert into CLIENTES (ID, NOMBRE) values (@id, @nombre)",CommandType.Text);
			bd.MapeaColumnaAParametroComando(cmd,"@id","ID","System.Int32",DataRowVersion.Current);
			bd.MapeaColumnaAParametroComando(cmd,"@nombre","NOMBRE","System.String",DataRowVersion.Current);
			bd.ComandoInsert = cmd;
			// With all three flags false, the result below shows the caller's commands were used:
			// their insert omits SALDO, so row 3 gets NULL instead of 7.25.
			bd.GrabarTabla(dt,false,false,false);
			Assert.Equal("1=Ana Maria;3=Carla;",Nombres());
			Assert.Equal(DBNull.Value,Escalar("select SALDO from CLIENTES where ID = 3"));
		}

		[Fact]
		public void EjecutarNoQueryEscalarYReader()
		{
			Assert.Equal(2,Ejecutar("update CLIENTES set SALDO = 0"));
			// count(*) arrives as int from the SQL Server path and as long from the SQLite-backed
			// DB2 path, hence the conversion.
			Assert.Equal(2,Convert.ToInt32(Escalar("select count(*) from CLIENTES")));
			using(IDataReader r = bd.EjecutarReader(bd.CrearComando("select NOMBRE from CLIENTES order by ID",CommandType.Text),CommandBehavior.Default))
			{
				Assert.True(r.Read());
				Assert.Equal("Ana",r.GetString(0));
				Assert.True(r.Read());
				Assert.Equal("Beto",r.GetString(0));
				Assert.False(r.Read());
			}
		}

		[Fact]
		public void TransaccionCompartidaSeConfirmaOSeDeshace()
		{
			// After CrearTransaccion, bd's own commands run inside it: the count sees the insert,
			// giving 3, before the rollback.
			IDbTransaction tran = bd.CrearTransaccion();
			Ejecutar("insert into CLIENTES (ID, NOMBRE) values (3,'Carla')");
			Assert.Equal(3,Convert.ToInt32(Escalar("select count(*) from CLIENTES")));
			tran.Rollback();
			// The transaction is cleared by hand after rolling back, before bd is used again; the
			// second half commits through CommitTransaction instead.
			bd.Transaccion = null;
			Assert.Equal("1=Ana;2=Beto;",Nombres());

			tran = bd.CrearTransaccion();
			bd.GrabarTabla(Cambiados(),true,true,true);
			bd.CommitTransaction(tran);
			Assert.Equal("1=Ana Maria;3=Carla;",Nombres());
		}

		[Fact]
		public void TransaccionLocalDeshaceElGrabadoFallido()
		{
			DataTable dt = Cambiados();
			// Without the key, the DataTable accepts a second row with ID 1, which the database
			// then rejects. Because the rename of 1 and the delete of 2 are undone too, the whole
			// save ran in one transaction.
			dt.PrimaryKey = null;
			dt.Rows.Add(1,"Repetido");
			EasyExcepcion ex = Assert.Throws<EasyExcepcion>(() => bd.GrabarTabla(dt,true,true,true));
			Assert.Equal("[" + bd.KeyName + "-CLIENTES] Error al grabar los datos",ex.Message);
			Assert.Equal("1=Ana;2=Beto;",Nombres());
		}

		[Fact]
		public void ErroresSalenComoEasyExcepcion()
		{
			EasyExcepcion ex = Assert.Throws<EasyExcepcion>(() => bd.RecuperarTabla(new DataTable("NOEXISTE")));
			// With no select set, the library reads select * from the DataTable's name, and the
			// message carries KeyName and that table.
			Assert.Equal("[" + bd.KeyName + "-NOEXISTE] Error al recuperar datos: select * from NOEXISTE",ex.Message);
			Assert.NotNull(ex.InnerException);

			ex = Assert.Throws<EasyExcepcion>(() => Ejecutar("insert into CLIENTES (ID, NOMBRE) values (1,'Ana')"));
			Assert.Equal("[" + bd.KeyName + "] Error al ejecutar NoQuery",ex.Message);
			// Re-inserting ID 1 breaks the primary key; the subclass checks the provider's own
			// error inside.
			VerificarClaveDuplicada(ex.InnerException);
		}
	}
}
