// Ejemplo: un programa que usa KNmDesno como lo haria un cliente Delphi.
// Uso: mono Cliente.exe BINDING DIRECCION USUARIO CLAVE
using System;
using KNmDesnoBD;

class Cliente
{
    static void Main(string[] args)
    {
        var kactus = new KNmDesno();
        // Binding name and address come straight from the command line, so an unsupported binding
        // name fails here.
        kactus.Set_Appserver(args[0], args[1]);
        object datos;
        string error;
        // The third login element is the program code, and the same code is passed to
        // ActualizarSalidas at the end to close this session.
        Console.WriteLine("ProgramLogin: " + kactus.ProgramLogin(new object[] { args[2], args[3], "CLIENTE" }, out datos, out error) + " " + error);
        Console.WriteLine("BuscarFechaServidor: " + kactus.BuscarFechaServidor());
        // Dropping the table first lets the example run again against a server that still holds
        // it.
        kactus.EjecutarSQL(new object[] { "drop table if exists ciudades; create table ciudades (codigo integer, nombre text)" }, out datos, out error);
        kactus.EjecutarSQL(new object[] { "insert into ciudades values (1, 'Bogota'), (2, 'Lima')" }, out datos, out error);
        kactus.EjecutarSQL(new object[] { "select codigo, nombre from ciudades" }, out datos, out error);
        // Only the last call's datos is printed: the selected values flattened row after row, so
        // against the test server it shows 1 Bogota 2 Lima.
        Console.WriteLine("EjecutarSQL: " + string.Join(" ", (object[])datos) + error);
        int filas;
        object parametros = DBNull.Value, propietario = null;
        // Count -1 asks for every row, and an empty CommandText reads the whole table named by the
        // provider.
        Console.WriteLine("AS_GetRecords: " + kactus.AS_GetRecords("ciudades", -1, out filas, 0, "", ref parametros, ref propietario));
        kactus.ActualizarSalidas("CLIENTE");
        kactus.Dispose();
    }
}
