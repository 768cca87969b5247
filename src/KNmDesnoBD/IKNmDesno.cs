/*
 * COM-visible contract, with a fixed interface GUID, through which COM clients set the service
 * binding and address, log a program in, and request session data, the server date, menu paths,
 * company data and SQL results; KNmDesno implements it by forwarding each call to a remote
 * service.
 */
using System.Runtime.InteropServices;

namespace KNmDesnoBD
{
    [ComVisible(true)]
    [Guid("06903292-88FB-4886-BFF9-6FC3CC64767B")]
    public interface IKNmDesno
    {
        //propiedad AppServer
        void Set_Appserver(string valueA, string valueB);

        //Metodos Ssoma
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);

        int Generic (object pDataIN, out object pDataOUT);

        System.DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);

        void BuscarPathProgramaArreglo(object pArrPrograma,string pStParams,string pStTipUsua,string pStCodUsua,out object pDataOUT); 

        int GenerarRMT(object pDataIN);

        void AsignaEmpresa(object pDataIN);

        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
