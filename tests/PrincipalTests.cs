using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Threading;
using ContratoInterProcesosMoira;
using Xunit;

namespace AdminSesionesMoira.Tests
{
    /// <summary>
    /// A single instance serves every call, so the test keeps the very object whose flag it flips
    /// and whose event it waits on.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class MoiraDePrueba : IBusquedaInstanciasMoira
    {
        public bool Ejecutandose;

        /// <summary>
        /// Set on the first question, so a test can tell when the administrator has started polling
        /// this session.
        /// </summary>
        public ManualResetEventSlim Preguntada = new ManualResetEventSlim();

        public bool InstanciaMoira(string sesion)
        {
            this.Preguntada.Set();

            return this.Ejecutandose;
        }
    }

    // Runs AdminSesionesMoira.exe with mono as a user does; its runs share the log and the pipe, so these tests stay in one class.
    public class PrincipalTests : IDisposable
    {
        private static readonly NetNamedPipeBinding Binding = new NetNamedPipeBinding() { TransferMode = TransferMode.Streamed };

        private static readonly string RutaExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AdminSesionesMoira.exe");

        private static readonly string RutaLog = Path.Combine(Path.GetDirectoryName(RutaExe), "LogSesiones.txt");

        private static readonly string Raiz = Path.Combine(Path.GetTempPath(), "PruebasAdministradorSesiones");

        private static readonly string RutaMoira = Path.Combine(Raiz, "Moira", "Moira.exe");

        private static readonly string RutaPlugins = Path.Combine(Raiz, "Moira", "Plugins");

        /// <summary>
        /// Calling Dispose first removes a tree left by an interrupted run. Moira.exe only has to
        /// exist, so it is written empty. The log is deleted so each test reads only what its own
        /// run wrote.
        /// </summary>
        public PrincipalTests()
        {
            this.Dispose();

            Directory.CreateDirectory(RutaPlugins);

            File.WriteAllText(RutaMoira, "");

            File.Delete(RutaLog);
        }

        public void Dispose()
        {
            if (Directory.Exists(Raiz))
            {
                Directory.Delete(Raiz, true);
            }
        }

        /// <summary>
        /// The name may hold subfolders, as in Usuario2/Sesion1.tmp. datos.txt shows afterwards
        /// whether the folder's contents were removed.
        /// </summary>
        private static string CreaSesion(string nombre)
        {
            var ruta = Path.Combine(Raiz, "sesiones", nombre);

            Directory.CreateDirectory(ruta);

            File.WriteAllText(Path.Combine(ruta, "datos.txt"), "datos");

            return ruta;
        }

        /// <summary>
        /// The tests pair folder SesionN with a service at MoiraN, and dispose the returned host to
        /// stop serving.
        /// </summary>
        private static ServiceHost SirveMoira(string sesion, MoiraDePrueba moira)
        {
            var serviceHost = new ServiceHost(moira);

            serviceHost.AddServiceEndpoint(typeof(IBusquedaInstanciasMoira), Binding, "net.pipe://localhost/Moira" + sesion);

            serviceHost.Open();

            return serviceHost;
        }

        private static Process Inicia(string argumentos)
        {
            return Process.Start(new ProcessStartInfo("mono", RutaExe + " " + argumentos) { UseShellExecute = false });
        }

        /// <summary>
        /// Allows up to 60 seconds for the run to end and fails otherwise. The log is read only
        /// after exit, so it holds the whole run.
        /// </summary>
        private static string Termina(Process proceso)
        {
            using (proceso)
            {
                Assert.True(proceso.WaitForExit(60000));
            }

            return File.ReadAllText(RutaLog);
        }

        [Fact]
        public void LimpiezaDeInicioActualizaPluginsYEliminaLaSesion()
        {
            var sesion = CreaSesion(Path.Combine("Usuario2", "Sesion1.tmp"));

            Directory.CreateDirectory(Path.Combine(sesion, "PluginsTemp"));
            File.WriteAllText(Path.Combine(sesion, "PluginsTemp", "Extra.dll"), "nuevo");
            File.WriteAllText(Path.Combine(RutaPlugins, "Extra.dll"), "viejo");
            // A 100000-character log written beforehand must contain no '#' afterwards, so the run
            // must not simply append to the old log.
            File.WriteAllText(RutaLog, new string('#', 100000));

            using (SirveMoira("1", new MoiraDePrueba()))
            {
                var log = Termina(Inicia("/M " + RutaMoira + " /C " + sesion));

                Assert.Contains("Archivos temporales de sesión eliminados.", log);
                Assert.DoesNotContain("#", log);
            }

            Assert.False(Directory.Exists(sesion));
            Assert.Equal("nuevo", File.ReadAllText(Path.Combine(RutaPlugins, "Extra.dll")));
        }

        [Theory]
        [InlineData("/C {sesion}")]
        [InlineData("/M {moira}.falta /C {sesion}")]
        [InlineData("/M {moira} /C {raiz}/NoExiste")]
        [InlineData("/M {moira} /C {raiz}/Moira")]
        [InlineData("/M {moira} /C {raiz}/Moira/Plugins")]
        [InlineData("/M {moira} /C {raiz}")]
        public void ArgumentosInvalidosNoEliminanNada(string argumentos)
        {
            var sesion = CreaSesion("Sesion2");

            var log = Termina(Inicia(argumentos.Replace("{moira}", RutaMoira).Replace("{sesion}", sesion).Replace("{raiz}", Raiz)));

            Assert.Contains("Error: System.ArgumentException", log);
            Assert.True(File.Exists(Path.Combine(sesion, "datos.txt")));
            Assert.True(File.Exists(RutaMoira));
            Assert.True(Directory.Exists(RutaPlugins));
        }

        [Fact]
        public void LimpiaDatosSesionSeAtiendeMientrasEsperaLaLimpiezaDeInicio()
        {
            var sesionAbierta = CreaSesion("Sesion3");
            var sesionCerrada = CreaSesion("Sesion4");
            var otraCarpeta = Directory.CreateDirectory(Path.Combine(Raiz, "Datos4")).FullName;
            var moiraAbierta = new MoiraDePrueba() { Ejecutandose = true };

            using (SirveMoira("3", moiraAbierta))
            using (SirveMoira("4", new MoiraDePrueba()))
            using (var canal = new ChannelFactory<IServiciosAdministradorSesiones>(Binding, new EndpointAddress("net.pipe://localhost/AdministradorSesionesMoira")))
            {
                // The Moira path comes before any /name, so it is read as the default argument.
                var proceso = Inicia(RutaMoira + " /C " + sesionAbierta);

                // Once fake 3, which reports running, has been asked, the exe is waiting for
                // startup cleanup; the requests below must be served during that wait.
                Assert.True(moiraAbierta.Preguntada.Wait(30000));

                var servicio = canal.CreateChannel();

                // Sesion4's fake reports not running, so this folder is expected to be deleted;
                // Datos4, requested next, is expected to survive.
                servicio.LimpiaDatosSesion(sesionCerrada);

                CanalComunicacionInterProcesos.CierraCanal(servicio as ICommunicationObject);

                Thread.Sleep(2000);

                servicio = canal.CreateChannel();

                servicio.LimpiaDatosSesion(otraCarpeta);

                CanalComunicacionInterProcesos.CierraCanal(servicio as ICommunicationObject);

                // The pauses give the exe time to handle each request before Moira 3 reports
                // stopped, which ends the wait and lets Sesion3 be cleaned.
                Thread.Sleep(10000);

                moiraAbierta.Ejecutandose = false;

                var log = Termina(proceso);

                Assert.Contains("Esperando que la instancia de Moira se detenga...", log);
                Assert.DoesNotContain("Error:", log);
            }

            Assert.False(Directory.Exists(sesionCerrada));
            Assert.False(Directory.Exists(sesionAbierta));
            Assert.True(Directory.Exists(otraCarpeta));
        }

        [Fact]
        public void MenuSeleccionRepiteHastaUnaOpcionValida()
        {
            var salida = new StringWriter();
            var salidaOriginal = Console.Out;
            var entradaOriginal = Console.In;

            Console.SetOut(salida);
            // "x" makes int.Parse throw and should print ¡Error!. 3 fails the check and should
            // print ¡Opción invalida!. 2 is accepted, so the prompt is written three times and
            // splitting on it gives 4 pieces.
            Console.SetIn(new StringReader("x\n3\n2\n"));

            try
            {
                Assert.Equal(2, Principal.MenuSeleccion(new[] { "1. Uno", "2. Dos" }, "  ", () => int.Parse(Console.ReadLine()), x => x == 1 || x == 2));
            }
            finally
            {
                Console.SetOut(salidaOriginal);
                Console.SetIn(entradaOriginal);
            }

            Assert.Contains("¡Error!", salida.ToString());
            Assert.Contains("¡Opción invalida!", salida.ToString());
            Assert.Equal(4, salida.ToString().Split(new[] { "Selecciona una opción: " }, StringSplitOptions.None).Length);
        }
    }
}
