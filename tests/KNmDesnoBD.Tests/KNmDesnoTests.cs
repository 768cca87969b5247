/*
 * Integration tests that drive KNmDesno over a real net.tcp channel against the AppServer stub
 * process, which the Servidor fixture starts once and every test here shares. Since that stub
 * keeps one in-memory SQLite database for all sessions, each test creates tables under its own
 * names, and a restart empties it. Helpers log in, run SQL and read session values, asserting a
 * zero return. FallaTrasUnTimeout forces a client timeout by keeping the server's database busy
 * from a second session, so tests can check that a timed-out call surfaces as COMException and
 * still takes effect on the server just once.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace KNmDesnoBD.Tests
{
    /// <summary>
    /// Every class in this collection gets the same Servidor instance, and xUnit runs a
    /// collection's tests one at a time, so no two tests use the server at once.
    /// </summary>
    [Collection("Servidor")]
    public class KNmDesnoTests
    {
        readonly Servidor servidor;

        public KNmDesnoTests(Servidor servidor)
        {
            this.servidor = servidor;
        }

        /// <summary>
        /// The login result is ignored, so a blank usuario still returns a connection whose login
        /// the server rejected; the restart test relies on that.
        /// </summary>
        KNmDesno Conectar(string usuario = "ana")
        {
            var kactus = new KNmDesno();
            kactus.Set_Appserver("netTcpBinding", servidor.Direccion);
            object datos;
            string error;
            kactus.ProgramLogin(new object[] { usuario, "secreto", "NOMINA" }, out datos, out error);
            return kactus;
        }

        /// <summary>
        /// Returns the selected values flattened row after row; the assert makes any SQL error fail
        /// the test at once.
        /// </summary>
        static object[] Sql(KNmDesno kactus, string sql)
        {
            object datos;
            string error;
            Assert.Equal(0, kactus.EjecutarSQL(new object[] { sql }, out datos, out error));
            return (object[])datos;
        }

        /// <summary>
        /// CONEXION CON LA TABLA tabla (codigo, nombre) Y DOS FILAS: (1, uno), (2, dos)
        /// </summary>
        KNmDesno ConTabla(string tabla)
        {
            var kactus = Conectar();
            // codigo is unique so that applying the same rows twice gives constraint errors, and
            // the two rows get rowids 1 and 2 for AS_RowRequest.
            Sql(kactus, "create table " + tabla + " (codigo integer unique, nombre text); insert into " + tabla + " values (1, 'uno'), (2, 'dos')");
            return kactus;
        }

        /// <summary>
        /// CORRE accion CON 100 ms DE PLAZO MIENTRAS OTRA SESION OCUPA LA BASE DEL SERVIDOR, QUE LA ATIENDE DESPUES DEL TIMEOUT
        /// </summary>
        void FallaTrasUnTimeout(KNmDesno kactus, Action accion)
        {
            // A second session is needed because its query holds the server's single shared
            // connection, so this session's call waits behind it.
            var otra = Conectar();
            // The recursive count to 3,000,000 is meant to keep the database busy far longer than
            // the 100 ms timeout set below.
            var ocupada = Task.Run(() => Sql(otra, "with recursive n(i) as (select 1 union all select i + 1 from n where i < 3000000) select count(*) from n"));
            // The pause lets the busy query reach the server and take the connection before the
            // timed call is sent.
            Thread.Sleep(200);
            ((IContextChannel)typeof(KNmDesno).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(kactus)).OperationTimeout = TimeSpan.FromMilliseconds(100);
            Assert.Throws<COMException>(accion);
            // Waiting lets the server finish the busy query and then run the timed-out call, so
            // the caller can count its effect afterwards.
            ocupada.Wait();
        }

        /// <summary>
        /// params turns the given names into the array of session keys sent to Generic.
        /// </summary>
        static object[] Generic(KNmDesno kactus, params object[] nombres)
        {
            object datos;
            Assert.Equal(0, kactus.Generic(nombres, out datos));
            return (object[])datos;
        }

        [Fact]
        public void Set_Appserver_conecta_por_netTcp_y_rechaza_un_binding_desconocido()
        {
            var kactus = new KNmDesno();
            kactus.Set_Appserver("netTcpBinding", servidor.Direccion);
            // Before any login the session fields are empty, which also shows the channel reached
            // the server.
            Assert.Equal(new object[] { "" }, Generic(kactus, "usuario"));
            // Calling Set_Appserver again with an unsupported binding must throw ArgumentException
            // whose message names that binding.
            Assert.Contains("basicHttpBinding", Assert.Throws<ArgumentException>(() => kactus.Set_Appserver("basicHttpBinding", servidor.Direccion)).Message);
        }

        [Fact]
        public void ProgramLogin_acepta_y_rechaza_con_el_texto_del_servidor()
        {
            var kactus = new KNmDesno();
            kactus.Set_Appserver("netTcpBinding", servidor.Direccion);
            object datos;
            string error;
            Assert.Equal(0, kactus.ProgramLogin(new object[] { "ana", "secreto", "NOMINA" }, out datos, out error));
            // On success the server echoes the user and the program code.
            Assert.Equal(new object[] { "ana", "NOMINA" }, datos);
            // An empty password gives return 1 and an error text that contains the user name.
            Assert.Equal(1, kactus.ProgramLogin(new object[] { "luis", "", "NOMINA" }, out datos, out error));
            Assert.Contains("luis", error);
        }

        [Fact]
        public void Generic_devuelve_los_datos_de_sesion()
        {
            var kactus = Conectar("eva");
            // An unknown key such as otro maps to an empty string, and values come back in request
            // order.
            Assert.Equal(new object[] { "eva", "NOMINA", "" }, Generic(kactus, "usuario", "programa", "otro"));
            object datos;
            // A DBNull request instead of an array still returns 0 and one empty string.
            Assert.Equal(0, kactus.Generic(DBNull.Value, out datos));
            Assert.Equal(new object[] { "" }, datos);
        }

        [Fact]
        public void BuscarFechaServidor_devuelve_la_hora_del_servidor()
        {
            var antes = DateTime.Now;
            var fecha = Conectar().BuscarFechaServidor();
            // The window allows one second either way around the call, since server and tests
            // share the host clock.
            Assert.InRange(fecha, antes.AddSeconds(-1), DateTime.Now.AddSeconds(1));
        }

        [Fact]
        public void ActualizarSalidas_cierra_la_sesion_solo_de_su_programa()
        {
            var kactus = Conectar();
            // A different program code leaves the user logged in; only the matching code clears
            // it.
            kactus.ActualizarSalidas("CONTABLE");
            Assert.Equal(new object[] { "ana" }, Generic(kactus, "usuario"));
            kactus.ActualizarSalidas("NOMINA");
            Assert.Equal(new object[] { "" }, Generic(kactus, "usuario"));
        }

        [Fact]
        public void BuscarPathProgramaArreglo_arma_la_linea_de_cada_programa()
        {
            object datos;
            Conectar().BuscarPathProgramaArreglo(new object[] { "NM001", "CT002" }, "-p", "A", "ana", out datos);
            var lineas = (object[])datos;
            Assert.Equal(2, lineas.Length);
            // Only the endings are checked because each line begins with the server's base
            // directory, followed by name.exe and the three arguments joined by single spaces.
            Assert.EndsWith("NM001.exe -p A ana", (string)lineas[0]);
            Assert.EndsWith("CT002.exe -p A ana", (string)lineas[1]);
        }

        [Fact]
        public void GenerarRMT_cuenta_las_sesiones_anidadas()
        {
            var kactus = Conectar();
            // The counter lives in the per-session server instance, so a fresh login starts from
            // zero: 1, then 2.
            Assert.Equal(1, kactus.GenerarRMT(new object[] { "NOMINA" }));
            Assert.Equal(2, kactus.GenerarRMT(new object[] { "NOMINA" }));
        }

        [Fact]
        public void AsignaEmpresa_guarda_la_empresa_de_la_sesion()
        {
            var kactus = Conectar();
            // Only the first element is kept as the company.
            kactus.AsignaEmpresa(new object[] { "EMP01", "Empresa uno" });
            Assert.Equal(new object[] { "EMP01" }, Generic(kactus, "empresa"));
        }

        [Fact]
        public void EjecutarSQL_devuelve_las_filas_y_el_error_de_SQLite_y_no_repite_tras_un_timeout()
        {
            var kactus = ConTabla("sql");
            // Integer columns come back as long values (1L) while text stays string.
            Assert.Equal(new object[] { 1L, "uno", 2L, "dos" }, Sql(kactus, "select codigo, nombre from sql order by codigo"));
            object datos;
            string error;
            // A syntax error returns 1, an empty data array and SQLite's message, which quotes the
            // bad token.
            Assert.Equal(1, kactus.EjecutarSQL(new object[] { "selec 1" }, out datos, out error));
            Assert.Empty((object[])datos);
            Assert.Contains("selec", error);
            FallaTrasUnTimeout(kactus, () => kactus.EjecutarSQL(new object[] { "insert into sql values (3, 'tres')" }, out datos, out error));
            // Two seeded rows plus one: the insert that timed out ran on the server once and was
            // not sent again.
            Assert.Equal(new object[] { 3L }, Sql(kactus, "select count(*) from sql"));
        }

        [Fact]
        public void AS_Execute_ejecuta_el_comando()
        {
            var kactus = ConTabla("ejecuta");
            object parametros = "", propietario = null;
            kactus.AS_Execute("ejecuta", "delete from ejecuta where codigo = 1", ref parametros, ref propietario);
            Assert.Equal(new object[] { 2L }, Sql(kactus, "select codigo from ejecuta"));
        }

        [Fact]
        public void AS_GetRecords_devuelve_hasta_Count_filas_y_falla_con_el_mensaje_del_servidor()
        {
            var kactus = ConTabla("registros");
            int filas;
            object parametros = DBNull.Value, propietario = null;
            // Count 1 limits the reply to the first row, and a null CommandText is expected to
            // read the whole table just as an empty one does.
            var xml = (string)kactus.AS_GetRecords("registros", 1, out filas, 0, null, ref parametros, ref propietario);
            Assert.Equal(1, filas);
            Assert.Contains("<nombre>uno</nombre>", xml);
            Assert.DoesNotContain("dos", xml);
            // Whatever Params held, DBNull here and 7 below, the call leaves it an empty string.
            Assert.Equal("", parametros);
            parametros = 7;
            // A CommandText replaces the table read and Count -1 lifts the row limit, so all 500
            // generated rows come back.
            xml = (string)kactus.AS_GetRecords("registros", -1, out filas, 0, "with recursive n(i) as (select 1 union all select i + 1 from n where i < 500) select i from n", ref parametros, ref propietario);
            Assert.Equal(500, filas);
            Assert.Contains("<i>500</i>", xml);
            Assert.Equal("", parametros);
            // A missing table surfaces as COMException carrying SQLite's own message.
            Assert.Contains("no such table", Assert.Throws<COMException>(() => kactus.AS_GetRecords("no_existe", -1, out filas, 0, "", ref parametros, ref propietario)).Message);
        }

        [Fact]
        public void AS_ApplyUpdates_inserta_el_delta_y_cuenta_los_errores_y_no_lo_repite_tras_un_timeout()
        {
            var kactus = ConTabla("origen");
            Sql(kactus, "create table destino (codigo integer unique, nombre text)");
            int filas, errores;
            object parametros = "", propietario = null;
            // The delta is the XML, schema included, that AS_GetRecords returned for origen, fed
            // straight back in.
            var delta = kactus.AS_GetRecords("origen", -1, out filas, 0, "", ref parametros, ref propietario);
            // A clean apply is expected to return DBNull.Value, not null, with ErrorCount 0.
            Assert.Equal(DBNull.Value, kactus.AS_ApplyUpdates("destino", delta, -1, out errores, ref propietario));
            Assert.Equal(0, errores);
            Assert.Equal(new object[] { 1L, "uno", 2L, "dos" }, Sql(kactus, "select * from destino order by codigo"));
            // Applying the same two rows again breaks the unique codigo for each, so ErrorCount is
            // 2 and the result is the first error's text.
            Assert.Contains("UNIQUE", (string)kactus.AS_ApplyUpdates("destino", delta, -1, out errores, ref propietario));
            Assert.Equal(2, errores);
            // copia has no unique constraint, so a count of 2 after the timeout shows the rows
            // were inserted once, not resent.
            Sql(kactus, "create table copia (codigo, nombre)");
            FallaTrasUnTimeout(kactus, () => kactus.AS_ApplyUpdates("copia", delta, -1, out errores, ref propietario));
            Assert.Equal(new object[] { 2L }, Sql(kactus, "select count(*) from copia"));
        }

        [Fact]
        public void AS_GetProviderNames_lista_las_tablas()
        {
            var kactus = ConTabla("proveedor_a");
            Sql(kactus, "create table proveedor_b (x)");
            // Commas on both sides make the match hit whole names in the comma-separated list,
            // which may also hold other tests' tables.
            Assert.Contains(",proveedor_a,proveedor_b,", "," + kactus.AS_GetProviderNames() + ",");
        }

        [Fact]
        public void AS_GetParams_lista_las_columnas()
        {
            object propietario = null;
            // Column names come back comma-separated in table order.
            Assert.Equal("codigo,nombre", ConTabla("parametros").AS_GetParams("parametros", ref propietario));
        }

        [Fact]
        public void AS_RowRequest_devuelve_la_fila_pedida()
        {
            object propietario = null;
            // Row 2 is taken as a rowid, which here is the second inserted row.
            var xml = (string)ConTabla("fila").AS_RowRequest("fila", 2, 0, ref propietario);
            Assert.Contains("<nombre>dos</nombre>", xml);
            Assert.DoesNotContain("uno", xml);
        }

        [Fact]
        public void AS_DataRequest_devuelve_el_primer_valor_de_la_consulta()
        {
            var kactus = ConTabla("datos");
            // Data's first element is the query, and the query's first value comes back as a long.
            Assert.Equal(2L, kactus.AS_DataRequest("datos", new object[] { "select count(*) from datos" }));
            // DBNull.Value as Data, instead of an array, is expected to give null.
            Assert.Null(kactus.AS_DataRequest("datos", DBNull.Value));
        }

        [Fact]
        public void Reconecta_con_los_datos_de_login_guardados_tras_reiniciar_el_servidor()
        {
            var sql = Conectar("ana");
            var registros = Conectar("eva");
            // An empty user makes the server reject the login, but the connection is still kept.
            var rechazado = Conectar("");
            // The restart drops every session and the in-memory database, so the calls below use
            // queries that need no table.
            servidor.Reiniciar();
            Assert.Equal(new object[] { "ana" }, Sql(sql, "select 'ana'"));
            // The user is ana again, so the client logged in anew with its saved login data, not
            // just reconnected.
            Assert.Equal(new object[] { "ana" }, Generic(sql, "usuario"));
            int filas;
            object parametros = "", propietario = null;
            Assert.Contains("<uno>1</uno>", (string)registros.AS_GetRecords("uno", -1, out filas, 0, "select 1 as uno", ref parametros, ref propietario));
            Assert.Equal(new object[] { "eva" }, Generic(registros, "usuario"));
            object datos;
            string error;
            // For the rejected login the replay fails too, and the server's rejection text comes
            // back in a COMException.
            Assert.Contains("Usuario o clave", Assert.Throws<COMException>(() => rechazado.EjecutarSQL(new object[] { "select 1" }, out datos, out error)).Message);
        }

        [Fact]
        public void Dispose_cierra_el_canal()
        {
            var kactus = Conectar();
            kactus.Dispose();
            // After Dispose any call on the connection must fail with COMException.
            Assert.Throws<COMException>(() => kactus.BuscarFechaServidor());
        }
    }
}
