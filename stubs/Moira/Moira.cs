// Stand-in for Moira, the desktop program that owns the sessions; it is not rebuilt here.
// mono Moira.exe <session> [<session folder>]: serves IBusquedaInstanciasMoira at net.pipe://localhost/Moira<session>,
// answering true while its session is open. A line on its standard input closes the session: from then on it
// answers false and, given a session folder, asks the administrator to clean it. It serves until its input ends.
using System;
using System.ServiceModel;
using ContratoInterProcesosMoira;

namespace Moira
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class Moira : IBusquedaInstanciasMoira
    {
        private string sesion;

        private volatile bool sesionAbierta;

        public bool InstanciaMoira(string sesion)
        {
            return this.sesionAbierta && sesion == this.sesion;
        }

        private static void Main(string[] args)
        {
            var moira = new Moira() { sesion = args[0], sesionAbierta = true };

            var binding = new NetNamedPipeBinding() { TransferMode = TransferMode.Streamed };

            var serviceHost = new ServiceHost(moira);

            serviceHost.AddServiceEndpoint(typeof(IBusquedaInstanciasMoira), binding, "net.pipe://localhost/Moira" + moira.sesion);

            serviceHost.Open();

            Console.WriteLine("Sesión " + moira.sesion + " abierta.");

            if (Console.ReadLine() != null)
            {
                moira.sesionAbierta = false;

                Console.WriteLine("Sesión " + moira.sesion + " cerrada.");

                if (args.Length > 1)
                {
                    using (var canal = new ChannelFactory<IServiciosAdministradorSesiones>(binding, new EndpointAddress("net.pipe://localhost/AdministradorSesionesMoira")))
                    {
                        var servicio = canal.CreateChannel();

                        try
                        {
                            servicio.LimpiaDatosSesion(args[1]);

                            Console.WriteLine("Pedida la limpieza de " + args[1] + ".");
                        }
                        catch (Exception excepcion)
                        {
                            Console.WriteLine("Error: " + excepcion.ToString());
                        }
                        finally
                        {
                            CanalComunicacionInterProcesos.CierraCanal(servicio as ICommunicationObject);
                        }
                    }
                }

                while (Console.ReadLine() != null)
                {
                }
            }

            serviceHost.Close();
        }
    }
}
