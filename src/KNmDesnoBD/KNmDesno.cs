/*
 * Acts as a COM-visible client that forwards each call to the remote service channel held in com,
 * and turns most failures into COMException for COM callers. Set_Appserver must run first to
 * create the channel. ProgramLogin keeps its input in g_data_in so that InicializaServer can
 * rebuild the channel from the saved binding and address and log in again with the same data.
 * Several methods react to a dropped channel by calling InicializaServer and repeating the call
 * once. AS_ApplyUpdates and EjecutarSQL also repeat after a time-out, but only when less than the
 * channel's OperationTimeout has passed. Inputs that arrive from COM as DBNull or as single values
 * are reshaped into object[] because the service contract takes arrays, and Dispose closes or
 * aborts the channel.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KNmDesnoBD.ServiceReference;
using Midas;
using KactusDiscovery;

namespace KNmDesnoBD
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("613511A0-37D1-457D-B806-C84A067154FA")]
    [ProgId("KNmDesnoBD.KNmDesno")]
    public class KNmDesno : IKNmDesno, IAppServer, IDisposable
    {
        /// <summary>
        /// Appended to the exception type name in the time-out and communication paths, so a COM
        /// caller sees text such as "System.TimeoutException" followed by this sentence.
        /// </summary>
        String Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// The channel that every method calls. It stays null until Set_Appserver runs and is
        /// replaced each time InicializaServer runs.
        /// </summary>
        IAppServerService com;
        /// <summary>
        /// The last input passed to ProgramLogin, kept so that InicializaServer can log in again
        /// with it; g_data_out and g_Txterror only receive the outputs of that repeated login.
        /// </summary>
        object g_data_in;
        object g_data_out;
        string g_Txterror;
        /// <summary>
        /// The binding and address saved by Set_Appserver for reuse by InicializaServer.
        /// </summary>
        string g_valueA;
        string g_valueB;

        /// <summary>
        /// Rebuilds the channel from the saved settings and repeats the login, so it needs
        /// Set_Appserver and ProgramLogin to have run at least once. Only a login return of 1
        /// raises a COMException carrying the server's error text. ProgramLogin returns 0 when the
        /// channel drops or times out, so such a failure during reconnection does not throw here.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_valueA, g_valueB);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }
        #region KNmDesno COMPONENTS

        #region Set AppServer

        #region Interface set_AppServer(string valueA, string valueB) : valueA --> netTcpBinding / wsHttpBinding | valueB --> Address.
        public void Set_Appserver(string valueA, string valueB)
        {
            g_valueA = valueA;
            g_valueB = valueB;
            // Each call builds a new wrapper and channel from the pair, and com then points at the
            // new channel.
            var factory = new ServiceWrapper<IAppServerService>(valueA, valueB);
            com = factory.Channel;
        }
        #endregion

        #region Eventos Objeto

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        } 
        #endregion

        #endregion

        #endregion

        #region KNmDesnoBD IMPLEMENTS
        /// <summary>
        /// Sends a delta to the service and turns a null result into DBNull.Value so that COM
        /// receives a variant. FaultException is caught before CommunicationException because it
        /// derives from it, so server faults are wrapped without reconnecting. An exception thrown
        /// by the repeated call inside a catch clause is not caught by the sibling clauses, so it
        /// leaves the method unwrapped.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            // The start time, used by the time-out branch to tell a full time-out apart from an
            // early channel failure.
            DateTime inicio = DateTime.UtcNow;
            try
            {
                object o = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (o == null)
                    return DBNull.Value;
                return o;
            }
            catch (FaultException ex) { throw new COMException(ex.Message); }
            catch (System.ServiceModel.CommunicationException e1)
            {
                InicializaServer();
                object o = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (o == null)
                    return DBNull.Value;
                return o;
            }
                catch (System.TimeoutException excep)
            {
                // CUMPLIDO EL PLAZO, EL SERVIDOR PUDO HABER APLICADO YA EL DELTA: NO SE REPITE (ANTES DEL PLAZO SE CAYO EL CANAL)
                bool vencido = DateTime.UtcNow - inicio >= ((IContextChannel)com).OperationTimeout;
                // vencido has already been computed from the OperationTimeout of the channel that
                // timed out, and InicializaServer now replaces that channel whether or not the
                // call is repeated. For example, with a 60 s timeout, a TimeoutException after
                // 60.4 s sets vencido and throws, while one after 3 s repeats the call.
                InicializaServer();
                if (vencido)
                    throw new COMException(excep.GetType().FullName + Message);
                object o = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (o == null)
                    return DBNull.Value;
                return o;
            }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + ex.Message); }
        }

        /// <summary>
        /// Normalises the COM inputs before the call. A null CommandText becomes "", a DBNull
        /// Params becomes "", and any Params that is not already object[] is wrapped in a
        /// one-element array, so 5 becomes {5} and DBNull becomes {""}. Both communication failures
        /// and time-outs reconnect and repeat once, with no elapsed-time check.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
                if (CommandText == null) { CommandText = ""; }
                if(Params is DBNull) { Params = ""; }
                object[] _params;
                if(!(Params is object[]) || Params is DBNull)
                {
                     _params = new object[1];
                    _params[0] = Params;
                }
                else
                {
                    _params = (object[])Params;
                }
                
                try
                {
                    object obj = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref _params, ref OwnerData);
                    // Params is reset to "" after the call, so values the service returns through
                    // _params are not passed back to the caller.
                    Params = "";
                    return obj;
                }
                catch (FaultException ex) { throw new COMException(ex.Message); }
                catch (System.ServiceModel.CommunicationException e1)
                {
                    InicializaServer();
                    object obj = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref _params, ref OwnerData);
                    Params = "";
                    return obj;
                }
                catch (System.TimeoutException excep)
                {
                    InicializaServer();
                    object obj = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref _params, ref OwnerData);
                    Params = "";
                    return obj;
                }
                catch (Exception ex) { throw new COMException(ex.GetType().FullName + ex.Message); }
        }

        /// <summary>
        /// DBNull data becomes {""} and any other value is cast to object[] before the try, so a
        /// non-array input raises InvalidCastException directly instead of a COMException. A
        /// dropped channel leads to a reconnect and one repeat; a time-out is reported and not
        /// repeated.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] _Data;
            if (Data is DBNull)
            {
                _Data = new object[1];
                _Data[0] = "";
            }
            else
            {
                _Data = (object[])Data;
            }
            try
            {
         
                return com.AS_DataRequest(ProviderName, _Data);
            }
            catch (FaultException ex) { throw new COMException(ex.Message); }
            catch (System.ServiceModel.CommunicationException e1)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, _Data);
            }
            catch (System.TimeoutException excep)
            {
                throw new COMException(excep.GetType().FullName + Message);
            }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + ex.Message); }
        }

        /// <summary>
        /// Same pattern as AS_DataRequest: reconnect and repeat once on a dropped channel, or throw
        /// a COMException with the type name and Message on a time-out.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();

            }
            catch (FaultException ex) { throw new COMException(ex.Message); }
            catch (System.ServiceModel.CommunicationException e1)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (System.TimeoutException excep)
            {
                throw new COMException(excep.GetType().FullName + Message);
            }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + ex.Message); }
        }

        /// <summary>
        /// Same reconnect-once and time-out handling as AS_GetProviderNames; OwnerData passes
        /// through by reference in both calls.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex) { throw new COMException(ex.Message); }
            catch (System.ServiceModel.CommunicationException e1)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.TimeoutException excep)
            {
                throw new COMException(excep.GetType().FullName + Message); 
            }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + ex.Message); }
        }

        /// <summary>
        /// Row goes to the service unchanged; the error handling matches AS_GetProviderNames.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            { 
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex) { throw new COMException(ex.Message); }
            catch (System.ServiceModel.CommunicationException e1)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.TimeoutException excep)
            {
                throw new COMException(excep.GetType().FullName + Message);
            }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + ex.Message); }
        }

        /// <summary>
        /// Unlike the other AS_ methods, neither a communication failure nor a time-out leads to a
        /// reconnect. Both surface as COMException, the former with only its own message.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex) { throw new COMException(ex.Message); }
            catch (System.ServiceModel.CommunicationException e1)
            {
                throw new COMException(e1.Message);
            }
            catch (System.TimeoutException excep)
            {
                throw new COMException(excep.GetType().FullName + Message);
            }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + ex.Message); }
        }
        #endregion

        #region Ssoma

        /// <summary>
        /// LOGIN DE PROGRAMA (ACCESOS PUNTOS DE MENU)
        /// </summary>
        /// <param name="p_data_in"></param>
        /// <param name="p_data_out"></param>
        /// <param name="p_txtError"></param>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the cast so that InicializaServer can repeat the login with
                // exactly this input, even if the cast below fails.
                g_data_in = p_data_in;
                object[] in_param = (object[])p_data_in;
                object[] retorno;
                int tt = com.ProgramLogin(in_param, out retorno, out p_txtError);
                p_data_out = retorno;
                return tt;
            }
            catch (FaultException ex) { throw new COMException(ex.Message); }
            catch (System.ServiceModel.CommunicationException e1)
            {
                // Channel failures and time-outs are not thrown. The caller gets 0 as the return
                // value, 0 as the data output and the exception text in p_txtError. Because
                // InicializaServer treats only 1 as a failure, this lets the retry in the calling
                // method go ahead.
                p_data_out = 0;
                p_txtError = e1.Message;
                return 0;
            }
            catch (System.TimeoutException excep)
            {
                p_data_out = 0;
                p_txtError = excep.Message;
                return 0;
            }
            catch (Exception ex) { throw new COMException(ex.Message); }
        }

        /// <summary>
        /// DATOS PARA SESION
        /// </summary>
        /// <param name="pDataIN"></param>
        /// <param name="pDataOUT"></param>
        /// <returns></returns>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            // As in AS_DataRequest, DBNull becomes {""} and any other value is cast to object[]
            // outside the try, so a wrong type is not wrapped.
            object[] _pDataIN;
            if (pDataIN is DBNull)
            {
                _pDataIN = new object[1];
                _pDataIN[0] = "";
            }
            else
            {
                _pDataIN = (object[])pDataIN;
            }


            try
            {
                object[] pOut;
                int retorno = com.Generic(_pDataIN, out pOut);
                pDataOUT = pOut;
                return retorno;
            }
            catch (FaultException ex) { throw new COMException(ex.Message); }
            catch (System.ServiceModel.CommunicationException e1)
            {
                // There is no reconnect here: communication failures and time-outs both become a
                // COMException with the type name and Message.
                throw new COMException(e1.GetType().FullName + Message);
            }
            catch (System.TimeoutException excep)
            {
                throw new COMException(excep.GetType().FullName + Message);
            }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + ex.Message); }
           
        }

        /// <summary>
        /// BUSCAR FECHA DE SERVIDOR
        /// </summary>
        /// <returns></returns>
        public DateTime BuscarFechaServidor()
        {
            // Returns the server's DateTime. Errors become a COMException with two spaces between
            // the type name and the text, and no reconnect is attempted; the methods below follow
            // the same scheme.
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex) { throw new COMException(ex.Message); }
            catch (System.ServiceModel.CommunicationException e1)
            {
                throw new COMException(e1.GetType().FullName + "  " + Message);
            }
                catch (System.TimeoutException excep)
            {
                throw new COMException(excep.GetType().FullName + "  " + Message);
            }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + "  " + ex.Message); }
        }

        /// <summary>
        /// ACTUALIZAR SALIDAS, PARA CERRAR SESION
        /// </summary>
        /// <param name="pStCodProg"></param>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                // Forwards the program code as given, so a null or empty string reaches the
                // service unchanged.
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex) { throw new COMException(ex.Message); }
            catch (System.ServiceModel.CommunicationException e1)
            {
                throw new COMException(e1.GetType().FullName + "  " + Message);
            }
                catch (System.TimeoutException excep)
            {
                throw new COMException(excep.GetType().FullName + "  " + Message);
            }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + "  " + ex.Message); }
        }

        /// <summary>
        /// RECOMPONE PATH DE PROGRAMA A EJECUTAR, POR MENU
        /// </summary>
        /// <param name="pArrPrograma"></param>
        /// <param name="pDataOUT"></param>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast sits inside the try, so a non-array pArrPrograma reaches the general
                // clause and leaves as a COMException, unlike in Generic.
                object[] _pArrPrograma = (object[])pArrPrograma;
                object[] pOut;
                com.BuscarPathProgramaArreglo(_pArrPrograma,pStParams,pStTipUsua,pStCodUsua, out pOut);
                pDataOUT = pOut;
            }
            catch (FaultException ex) { throw new COMException(ex.Message); }
            catch (System.ServiceModel.CommunicationException e1)
            {
                throw new COMException(e1.GetType().FullName + "  " + Message);
            }
                catch (System.TimeoutException excep)
            {
                throw new COMException(excep.GetType().FullName + "  " + Message);
            }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + "  " + ex.Message); }
        }

        /// <summary>
        /// INICIO SESION ANINADA
        /// </summary>
        /// <param name="pDataIN"></param>
        /// <returns></returns>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // The cast is inside the try, so a wrong input type ends as a COMException. The
                // service's int result is returned as is.
                object[] _pDataIN = (object[])pDataIN;
                return com.GenerarRMT(_pDataIN);
            }
            catch (FaultException ex) { throw new COMException(ex.Message); }
            catch (System.ServiceModel.CommunicationException e1)
            {
                throw new COMException(e1.GetType().FullName + "  " + Message);
            }
                catch (System.TimeoutException excep)
            {
                throw new COMException(excep.GetType().FullName + "  " + Message);
            }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + "  " + ex.Message); }
        }

        /// <summary>
        /// ASIGNA DATOS DE EMPRESA PARA LOS REPORTES
        /// </summary>
        /// <param name="pDataIN"></param>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // As in GenerarRMT, the cast is inside the try and no reconnect is attempted.
                object[] _pDataIN = (object[])pDataIN;
                com.AsignaEmpresa(_pDataIN);
            }
            catch (FaultException ex) { throw new COMException(ex.Message); }
            catch (System.ServiceModel.CommunicationException e1)
            {
                throw new COMException(e1.GetType().FullName + "  " + Message);
            }
                catch (System.TimeoutException excep)
            {
                throw new COMException(excep.GetType().FullName + "  " + Message);
            }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + "  " + ex.Message); }
        }

        /// <summary>
        /// CONSULTA SQL A EJECUTAR
        /// </summary>
        /// <param name="pDataIN"></param>
        /// <param name="pDataOUT"></param>
        /// <param name="pStError"></param>
        /// <returns></returns>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            // Uses the same retry rules as AS_ApplyUpdates. A dropped channel leads to a reconnect
            // and one repeat. After a time-out, the call is repeated only if less than the
            // channel's OperationTimeout has passed since inicio.
            DateTime inicio = DateTime.UtcNow;
            try
            {
                object[] _pDataIN = (object[])pDataIN;
                object[] pOut;
                int retorno = com.EjecutarSQL(_pDataIN, out pOut, out pStError);
                pDataOUT = pOut;
                return retorno;
            }
            catch (FaultException ex) { throw new COMException(ex.Message); }
            catch (System.ServiceModel.CommunicationException e1)
            {
                InicializaServer();
                // The input is cast again because the _pDataIN declared inside the try is out of
                // scope here.
                object[] _pDataIN = (object[])pDataIN;
                object[] pOut;
                int retorno = com.EjecutarSQL(_pDataIN, out pOut, out pStError);
                pDataOUT = pOut;
                return retorno;
            }
            catch (System.TimeoutException excep)
            {
                // CUMPLIDO EL PLAZO, EL SERVIDOR PUDO HABER EJECUTADO YA LA SENTENCIA: NO SE REPITE (ANTES DEL PLAZO SE CAYO EL CANAL)
                bool vencido = DateTime.UtcNow - inicio >= ((IContextChannel)com).OperationTimeout;
                // vencido was read from the channel that timed out before InicializaServer
                // replaces com, so the check uses that channel's limit.
                InicializaServer();
                if (vencido)
                    throw new COMException(excep.GetType().FullName + "  " + Message);
                object[] _pDataIN = (object[])pDataIN;
                object[] pOut;
                int retorno = com.EjecutarSQL(_pDataIN, out pOut, out pStError);
                pDataOUT = pOut;
                return retorno;
            }
            catch (Exception ex) { throw new COMException(ex.GetType().FullName + "  " + ex.Message); }
        }

        #endregion

        /// <summary>
        /// Aborts a faulted channel, because Close on a faulted WCF channel throws, and closes any
        /// other channel normally. Nothing happens when Set_Appserver never ran and com is still
        /// null.
        /// </summary>
        public void Dispose()
        {

            if (this.com != null) 
            { 
                if(((IClientChannel)com).State == CommunicationState.Faulted) 
                { 
                    ((IClientChannel)com).Abort(); 
                } 
                else 
                { 
                    ((IClientChannel)com).Close(); 
                } 
            } 
        }
        
    }
}
