// Stand-in for the Kactus application server, which can't be had here: a WCF host (net.tcp) of the
// project's own IAppServerService contract over one in-memory SQLite database shared by all sessions,
// where a provider name is a table name. Usage: mono AppServer.exe net.tcp://127.0.0.1:PORT/AppServer
// It prints one line once it listens and serves until its standard input closes.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Xml;
using KNmDesnoBD.ServiceReference;
using Mono.Data.Sqlite;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class Servidor : IAppServerService
    {
        static readonly SqliteConnection conexion = new SqliteConnection("Data Source=:memory:");
        string usuario = "";
        string programa = "";
        string empresa = "";
        int sesionesAnidadas;

        static void Main(string[] args)
        {
            conexion.Open();
            var binding = new NetTcpBinding(SecurityMode.None);
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.ReaderQuotas = XmlDictionaryReaderQuotas.Max;
            using (var host = new ServiceHost(typeof(Servidor)))
            {
                host.AddServiceEndpoint(typeof(IAppServerService), binding, args[0]);
                // el limite de Mono es de 10 sesiones a la vez
                host.Description.Behaviors.Add(new ServiceThrottlingBehavior { MaxConcurrentSessions = 1000 });
                host.Open();
                Console.WriteLine("AppServer escuchando en " + args[0]);
                Console.In.ReadToEnd();
            }
        }

        #region SQL

        static T Ejecutar<T>(string sql, Func<SqliteCommand, T> accion)
        {
            lock (conexion)
                using (var cmd = new SqliteCommand(sql, conexion))
                    return accion(cmd);
        }

        /// <summary>
        /// LEE COMO MUCHO count FILAS (-1: TODAS) EN UNA TABLA DE NOMBRE nombre
        /// </summary>
        static DataTable Leer(string nombre, string sql, int count)
        {
            return Ejecutar(sql, cmd =>
            {
                var tabla = new DataTable(nombre);
                using (var reader = cmd.ExecuteReader())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                        tabla.Columns.Add(reader.GetName(i));
                    while ((count < 0 || tabla.Rows.Count < count) && reader.Read())
                    {
                        var fila = tabla.NewRow();
                        for (int i = 0; i < reader.FieldCount; i++)
                            fila[i] = reader.IsDBNull(i) ? (object)DBNull.Value : Convert.ToString(reader.GetValue(i));
                        tabla.Rows.Add(fila);
                    }
                }
                return tabla;
            });
        }

        static string Xml(DataTable tabla)
        {
            var texto = new StringWriter();
            tabla.WriteXml(texto, XmlWriteMode.WriteSchema);
            return texto.ToString();
        }

        static object Valor(object valor)
        {
            return valor is DBNull ? null : valor;
        }

        #endregion

        #region IAppServer

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            var delta = new DataTable();
            delta.ReadXml(new StringReader((string)Delta));
            var columnas = new List<string>();
            var valores = new List<string>();
            foreach (DataColumn columna in delta.Columns)
            {
                columnas.Add("\"" + columna.ColumnName + "\"");
                valores.Add("@p" + valores.Count);
            }
            string insert = "insert into \"" + ProviderName + "\" (" + string.Join(",", columnas) + ") values (" + string.Join(",", valores) + ")";
            string primerError = null;
            ErrorCount = 0;
            foreach (DataRow fila in delta.Rows)
            {
                try
                {
                    Ejecutar(insert, cmd =>
                    {
                        for (int i = 0; i < valores.Count; i++)
                            cmd.Parameters.AddWithValue(valores[i], fila[i]);
                        return cmd.ExecuteNonQuery();
                    });
                }
                catch (SqliteException ex)
                {
                    ErrorCount++;
                    primerError = primerError ?? ex.Message;
                }
            }
            return primerError;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            var tabla = Leer(ProviderName, CommandText == "" ? "select * from \"" + ProviderName + "\"" : CommandText, Count);
            RecsOut = tabla.Rows.Count;
            return Xml(tabla);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            // sin consulta no hay valor
            return (string)Data[0] == "" ? null : Valor(Ejecutar((string)Data[0], cmd => cmd.ExecuteScalar()));
        }

        public object AS_GetProviderNames()
        {
            var tablas = Leer("tablas", "select name from sqlite_master where type = 'table' order by name", -1);
            var nombres = new List<string>();
            foreach (DataRow fila in tablas.Rows)
                nombres.Add((string)fila[0]);
            return string.Join(",", nombres);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            var nombres = new List<string>();
            foreach (DataColumn columna in Leer(ProviderName, "select * from \"" + ProviderName + "\"", 0).Columns)
                nombres.Add(columna.ColumnName);
            return string.Join(",", nombres);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            return Xml(Leer(ProviderName, "select * from \"" + ProviderName + "\" where rowid = " + Convert.ToInt64(Row), 1));
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Ejecutar(CommandText, cmd => cmd.ExecuteNonQuery());
        }

        #endregion

        #region Ssoma

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string user = Convert.ToString(pDataIN[0]);
            if (user == "" || Convert.ToString(pDataIN[1]) == "")
            {
                pDataOUT = new object[0];
                pStError = "Usuario o clave no validos para '" + user + "'";
                return 1;
            }
            usuario = user;
            programa = Convert.ToString(pDataIN[2]);
            pDataOUT = new object[] { usuario, programa };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            var datos = new Dictionary<string, string> { { "usuario", usuario }, { "programa", programa }, { "empresa", empresa } };
            pDataOUT = new object[pDataIN.Length];
            for (int i = 0; i < pDataIN.Length; i++)
            {
                string valor;
                pDataOUT[i] = datos.TryGetValue(Convert.ToString(pDataIN[i]), out valor) ? valor : "";
            }
            return 0;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            if (pStCodProg == programa)
            {
                usuario = "";
                programa = "";
            }
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            string carpeta = AppDomain.CurrentDomain.BaseDirectory;
            pDataOUT = new object[pArrPrograma.Length];
            for (int i = 0; i < pArrPrograma.Length; i++)
                pDataOUT[i] = Path.Combine(carpeta, pArrPrograma[i] + ".exe") + " " + pStParams + " " + pStTipUsua + " " + pStCodUsua;
        }

        public int GenerarRMT(object[] pDataIN)
        {
            return ++sesionesAnidadas;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            empresa = Convert.ToString(pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            var valores = new List<object>();
            try
            {
                Ejecutar((string)pDataIN[0], cmd =>
                {
                    using (var reader = cmd.ExecuteReader())
                        while (reader.Read())
                            for (int i = 0; i < reader.FieldCount; i++)
                                valores.Add(Valor(reader.GetValue(i)));
                    return 0;
                });
            }
            catch (SqliteException ex)
            {
                pDataOUT = new object[0];
                pStError = ex.Message;
                return 1;
            }
            pDataOUT = valores.ToArray();
            pStError = "";
            return 0;
        }

        #endregion
    }
}
