// Plays the COM client: creates KNmKmata directly, as there is no COM here.
// Usage: mono Example.exe HOST PORT USER PROVIDER
using System;
using System.Runtime.InteropServices;
using KNmKmataBD;

namespace Example
{
    static class Program
    {
        /// <summary>
        /// Arrays print as their items joined by commas and anything else through Convert.ToString,
        /// so a login reply of { "juan", "clave" } shows as juan,clave.
        /// </summary>
        static string Show(object value)
        {
            return value is object[] ? string.Join(",", (object[])value) : Convert.ToString(value);
        }

        static void Main(string[] args)
        {
            using (KNmKmata server = new KNmKmata())
            {
                try
                {
                    // args[0] is the host and args[1] the port, and the connection is set before
                    // ProgramLogin, the order the tests also use. Fewer than four arguments throw
                    // IndexOutOfRangeException, which the catch below does not take.
                    server.Set_Appserver(args[0], args[1]);
                    object dataOut;
                    string error;
                    int login = server.ProgramLogin(new object[] { args[2], "clave" }, out dataOut, out error);
                    Console.WriteLine("ProgramLogin: " + login + " " + Show(dataOut) + " " + error);
                    Console.WriteLine("BuscarFechaServidor: " + server.BuscarFechaServidor());
                    Console.WriteLine("AS_GetProviderNames: " + server.AS_GetProviderNames());
                    int recsOut;
                    object parameters = new object[] { "p1", 2 };
                    object ownerData = "owner";
                    // args[3] names the provider, and one the server does not serve makes this
                    // call throw a COMException, which the catch reports.
                    Console.WriteLine("AS_GetRecords: " + server.AS_GetRecords(args[3], 5, out recsOut, 0, "SELECT 1", ref parameters, ref ownerData) + " (" + recsOut + " records)");
                    int result = server.EjecutarSQL(new object[] { "UPDATE t SET a = 1" }, out dataOut, out error);
                    Console.WriteLine("EjecutarSQL: " + result + " " + Show(dataOut));
                }
                catch (COMException ex)
                {
                    Console.WriteLine("COMException: " + ex.Message);
                }
            }
        }
    }
}
