/*
 * Runs the AppServer stub as a child mono process and hands the tests its net.tcp address. The
 * constructor picks a free loopback port and starts the process, Reiniciar kills and restarts it
 * at the same address, and Dispose stops it when xUnit ends the collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace KNmDesnoBD.Tests
{
    /// <summary>
    /// ARRANCA EL SERVIDOR DE PRUEBAS (stubs/AppServer) CON MONO EN UN PUERTO LIBRE DE LOOPBACK
    /// </summary>
    public class Servidor : IDisposable
    {
        public readonly string Direccion;
        Process proceso;

        public Servidor()
        {
            // Port 0 lets the OS pick a free port; the listener stops at once so the server can
            // bind it.
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            Direccion = "net.tcp://127.0.0.1:" + ((IPEndPoint)libre.LocalEndpoint).Port + "/AppServer";
            libre.Stop();
            Arrancar();
        }

        void Arrancar()
        {
            var inicio = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppServer.exe") + "\" " + Direccion)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            proceso = Process.Start(inicio);
            // Reading the first output line blocks until the server reports it listens, so no test
            // calls it earlier.
            Assert.Contains(Direccion, proceso.StandardOutput.ReadLine());
        }

        /// <summary>
        /// EL SERVIDOR SE CAE Y VUELVE A ARRANCAR EN LA MISMA DIRECCION
        /// </summary>
        public void Reiniciar()
        {
            proceso.Kill();
            proceso.WaitForExit();
            Arrancar();
        }

        public void Dispose()
        {
            // Closing standard input ends the server's ReadToEnd so it shuts down; after ten
            // seconds it is killed instead.
            proceso.StandardInput.Close();
            if (!proceso.WaitForExit(10000))
                proceso.Kill();
        }
    }

    [CollectionDefinition("Servidor")]
    public class ColeccionServidor : ICollectionFixture<Servidor> { }
}
