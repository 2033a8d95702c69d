/*
 * Declares the service contracts that Moira instances and the session administrator call on each
 * other, plus a helper that shuts down a client channel.
 */
using System.ServiceModel;

namespace ContratoInterProcesosMoira
{
    [ServiceContract]
    public interface IServiciosAdministradorSesiones
    {
        [OperationContract]
        void LimpiaDatosSesion(string rutaCarpetaSesion);
    }

    [ServiceContract]
    public interface IBusquedaInstanciasMoira
    {
        [OperationContract]
        bool InstanciaMoira(string sesion);
    }

    public static class CanalComunicacionInterProcesos
    {
        public static void CierraCanal(ICommunicationObject canal)
        {
            if (canal == null)
            {
                return;
            }

            try
            {
                canal.Close();
            }
            catch (System.Exception)
            {
                // Close throws when the channel is faulted or the other end has gone; Abort then
                // tears it down without the graceful exchange, so the caller never sees that
                // exception.
                canal.Abort();
            }
        }
    }
}
