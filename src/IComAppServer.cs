/*
 * Declares the COM-visible contract that client code uses for login, generic requests, server
 * time, SQL execution and related service operations. Parameters typed as object carry COM
 * variants, which the implementation casts to object arrays.
 */
using System;
using System.Runtime.InteropServices;

namespace KNmKmataBD
{
    [ComVisibleAttribute(true), Guid("D43A5F57-7978-461C-9271-0D6B3FF6FF44")]
    public interface IComAppServer
    {
        void Set_Appserver(string host, string port);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
