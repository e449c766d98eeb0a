// Stand-in for the payroll application server and its database, which can't be had here. It
// serves the IKNmKmataWCF contract on net.tcp://localhost:PORT/IKNmKmataWCF, and each reply is
// made from what the call sent. Usage: mono AppServer.exe PORT [PROVIDER ...]
using System;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using KNmKmataBD.ServiceReference;

namespace AppServer
{
    // Mono sends a FaultException's own message only when exception details are included.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class StandInServer : IKNmKmataWCF
    {
        public static string[] Providers = new string[0];

        // Replies typed object carry lists joined into a string: Mono fails to send an object[] there.
        static string Join(object[] items)
        {
            return string.Join(",", items ?? new object[0]);
        }

        static void Served(string ProviderName)
        {
            if (!Providers.Contains(ProviderName))
                throw new FaultException("Provider not served: " + ProviderName);
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Served(ProviderName);
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Served(ProviderName);
            RecsOut = Count;
            return ProviderName + "|" + CommandText.Length + ":" + CommandText + "|" + Params.Length + ":" + Join(Params);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Served(ProviderName);
            return Join(Data);
        }

        public object AS_GetProviderNames()
        {
            return Join(Providers);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Served(ProviderName);
            return OwnerData;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Served(ProviderName);
            return Row;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Served(ProviderName);
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = pDataIN;
            pStError = "";
            if (Convert.ToString(pDataIN[0]) != "")
                return 0;
            pStError = "Usuario vacio";
            return 1;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg) { }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma;
        }

        public int GenerarRMT(object[] pDataIN)
        {
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN) { }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = pDataIN;
            pStError = "";
            return 0;
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            StandInServer.Providers = args.Skip(1).ToArray();
            ServiceHost host = new ServiceHost(typeof(StandInServer), new Uri("net.tcp://localhost:" + args[0] + "/"));
            host.AddServiceEndpoint(typeof(IKNmKmataWCF), new NetTcpBinding(SecurityMode.None), "IKNmKmataWCF");
            host.Open();
            Console.WriteLine("Listening on net.tcp://localhost:" + args[0] + "/IKNmKmataWCF");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
