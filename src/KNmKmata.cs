/*
 * Exposes a WCF service to COM clients: each service method forwards its arguments to the channel
 * held in com and reports most errors as COMException. Set_Appserver must run first, since it
 * builds that channel from host and port. ProgramLogin records the login data that later
 * reconnects replay. When some calls fail with a communication error, and a few also on a timeout,
 * InicializaServer rebuilds the channel, logs in again with the stored data and repeats the call
 * once. Several methods replace a DBNull input with a one-element array holding an empty string
 * before casting to object arrays.
 */
using System;
using System.Runtime.InteropServices;
using KactusDiscovery;
using System.ServiceModel;
using KNmKmataBD.ServiceReference;


namespace KNmKmataBD
{
    /// <summary>
    /// AutoDual exposes the public methods to COM through a dual interface, and the ProgId is the
    /// name late-bound COM clients use to create the object.
    /// </summary>
    [ComVisibleAttribute(true), Guid("EBC37B71-0BA4-423F-92B5-44C3E266E315"),
    ClassInterface(ClassInterfaceType.AutoDual),
    ProgId("KNmKmataBD.KNmKmata")]
    public class KNmKmata : IComAppServer, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Fixed user-facing text appended after the exception type name when a communication
        /// failure or timeout is reported without a retry; the exception's own message is dropped
        /// in those cases.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Service channel; it is null until Set_Appserver runs and is replaced on each reconnect.
        /// Calls made while it is null fail with NullReferenceException, which the catch-all
        /// handlers wrap as COMException.
        /// </summary>
        private IKNmKmataWCF com;

        /// <summary>
        /// Input of the most recent ProgramLogin call, replayed by InicializaServer after a
        /// reconnect.
        /// </summary>
        private object g_data_in;

        /// <summary>
        /// Receives the outputs of the replayed login; when that login reports failure, g_Txterror
        /// becomes the COMException message.
        /// </summary>
        private object g_data_out;

        private string g_Txterror;

        /// <summary>
        /// Endpoint kept by Set_Appserver so that a reconnect can rebuild the channel without the
        /// caller.
        /// </summary>
        private string g_host;

        private string g_port;

        public KNmKmata() { }
        /// <summary>
        /// Rebuilds the channel from the stored endpoint and logs in again with the stored data.
        /// Only a result of 1 counts as failure and is thrown. ProgramLogin returns 0 when the
        /// service can't be reached, so that case passes through, and the caller's repeated call
        /// then uses the new channel.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
                throw new COMException(g_Txterror);
        }

        public void Set_Appserver(string host, string port)
        {
            g_host = host;
            g_port = port;
            // Aborts the current channel, if any, before replacing it.
            if (com != null)
                ((System.ServiceModel.IClientChannel)com).Abort();
            // ServiceWrapper builds the proxy; the rest of the class casts it to IClientChannel to
            // use Abort, Close and State.
            com = new ServiceWrapper<IKNmKmataWCF>(host, port).Channel;
        }


        /// <summary>
        /// Returns DBNull.Value in place of null, so the COM caller receives a null variant rather
        /// than an empty one. A communication error or a timeout triggers one reconnect and one
        /// repeated call.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object returnObject = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (returnObject == null)
                    return DBNull.Value;
                else
                    return returnObject;
            }
            catch (FaultException ex)
            {
                // FaultException derives from CommunicationException, so this handler must stay
                // above that one. Otherwise a fault reported by the service would trigger a
                // reconnect and a repeated call instead of being reported.
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                // The repeated call is outside any try, so a second failure reaches the COM caller
                // as its own exception type, not as a COMException.
                object returnObject = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (returnObject == null)
                    return DBNull.Value;
                else
                    return returnObject;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object returnObject = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (returnObject == null)
                    return DBNull.Value;
                else
                    return returnObject;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // The service receives an empty string in place of a null CommandText.
            if (CommandText == null)
                CommandText = "";
            if (Params is DBNull)
                Params = "";
            // Params always goes to the service as an array. An array passes through as is, and
            // any other value is wrapped: Params = 5 gives {5}, and DBNull gives {""}.
            object[] copiaParams;
            if (Params is object[])
                copiaParams = (object[])Params;
            else
            {
                copiaParams = new object[1];
                copiaParams[0] = Params;
            }
            try
            {
                object returnOBJ =  com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref copiaParams, ref OwnerData);
                // The caller's Params is set to an empty string after every successful call, so
                // values the service writes back into copiaParams don't reach the caller.
                Params = "";
                return returnOBJ;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                // Retried after a reconnect, like the timeout path below; both reuse the already
                // prepared copiaParams.
                object returnOBJ = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref copiaParams, ref OwnerData);
                Params = "";
                return returnOBJ;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object returnOBJ = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref copiaParams, ref OwnerData);
                Params = "";
                return returnOBJ;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Communication errors get one reconnect and retry, but timeouts are not retried here;
        /// they are reported with the type name and Message.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] copiaData;
            // This cast runs before the try, so Data that is neither DBNull nor an object array
            // raises an InvalidCastException that is not wrapped.
            if (!(Data is DBNull))
                copiaData = (object[])Data;
            else
            {
                copiaData = new object[1];
                copiaData[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, copiaData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, copiaData);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Retries once after a reconnect on communication errors only; a timeout is reported with
        /// the type name and Message.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// OwnerData is passed by reference so the service's changes reach the caller. Retries
        /// happen only on communication errors, as in AS_GetProviderNames.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Same error handling as AS_GetParams: one reconnect and retry on communication errors,
        /// and no retry on timeouts.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// No retry at all: communication errors are reported with their own message and timeouts
        /// with Message. Params and OwnerData are passed by reference so the service can update
        /// them.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {

                // Stored before the call so InicializaServer can replay this input even when this
                // call fails.
                g_data_in = p_data_in;
                object[] pDataOut;
                // p_data_in must be an object array. Any other type raises InvalidCastException,
                // which the catch-all reports as a COMException carrying only the message.
                int result = com.ProgramLogin((object[])p_data_in, out pDataOut, out p_txtError);
                p_data_out = pDataOut;
                return result;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Communication errors and timeouts do not throw. The result is 0, p_data_out
                // holds a boxed 0 and p_txtError holds the exception message.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
        }

        /// <summary>
        /// No retry: communication errors and timeouts are reported with the type name and Message.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] pDataINcopy;
            // DBNull becomes {""}. Any other input is cast outside the try, so a non-array raises
            // an InvalidCastException that is not wrapped.
            if (pDataIN is DBNull)
            {
                pDataINcopy = new object[1];
                pDataINcopy[0] = "";
            }
            else
                pDataINcopy = (object[])pDataIN;

            try
            {
                object[] pDataOUTCopy;
                int result = com.Generic(pDataINcopy, out pDataOUTCopy);
                pDataOUT = pDataOUTCopy;
                return result;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Neither this method nor any of the three that follow it retries. Their reported messages
        /// put two spaces between the exception type name and the text.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }            
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] pDataOUTCopy;
                com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out pDataOUTCopy);
                // pDataOUT is assigned only on success, because every failure path throws.
                pDataOUT = pDataOUTCopy;                
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }            
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // A non-array pDataIN raises InvalidCastException inside the try, so it is
                // reported as a COMException that includes the type name.
                return com.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // Same handling as GenerarRMT, with no result returned.
                com.AsignaEmpresa((object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Retries once after a reconnect on both communication errors and timeouts. The repeated
        /// call reuses the original pDataIN.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] pDataOUTCopy;
                // A non-array pDataIN fails here inside the try, so it reaches the catch-all and
                // is reported as a COMException.
                int result = com.EjecutarSQL((object[])pDataIN, out pDataOUTCopy, out pStError);
                pDataOUT = pDataOUTCopy;
                return result;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object[] pDataOUTCopy;
                int result = com.EjecutarSQL((object[])pDataIN, out pDataOUTCopy, out pStError);
                pDataOUT = pDataOUTCopy;
                return result;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object[] pDataOUTCopy;
                int result = com.EjecutarSQL((object[])pDataIN, out pDataOUTCopy, out pStError);
                pDataOUT = pDataOUTCopy;
                return result;
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// A faulted channel must be aborted, since Close on a faulted channel throws. Channels
        /// replaced by earlier reconnects were aborted by Set_Appserver.
        /// </summary>
        public void Dispose()
        {
            // com is null when Set_Appserver was never called, and then there is no channel to
            // close.
            if (com != null)
            {
                if (((System.ServiceModel.IClientChannel)com).State == System.ServiceModel.CommunicationState.Faulted)
                {
                    ((System.ServiceModel.IClientChannel)com).Abort();
                }
                else
                {
                    ((System.ServiceModel.IClientChannel)com).Close();
                }
            }
        }
    }
}
