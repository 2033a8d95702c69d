/*
 * Runs as a single-instance console program that takes a Moira executable path and session folder
 * paths, checks them, and cleans each session folder on its own background thread. A cleanup waits
 * until that session's Moira instance stops answering on its named pipe. It then copies the
 * session's PluginsTemp DLLs into the executable's Plugins folder and deletes the session folder.
 * All Console output goes to a log file beside this executable. The same Principal object also
 * hosts a named-pipe service, so LimpiaDatosSesion calls can queue more cleanups into the shared
 * thread list while startup is still joining threads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using BizArk.Core.CmdLine;
using ContratoInterProcesosMoira;

namespace AdminSesionesMoira
{
    /// <summary>
    /// InstanceContextMode.Single makes the ServiceHost use the one instance passed to its
    /// constructor for every incoming call, so remote requests read the same argumentosInicio and
    /// hilos as the startup code.
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, InstanceContextMode = InstanceContextMode.Single)]
    public class Principal : IServiciosAdministradorSesiones
    {
        /// <summary>
        /// Points Console.Out at LogSesiones.txt in the executable's folder; FileMode.Create
        /// truncates the previous run's log and FileShare.None keeps other processes from opening
        /// it meanwhile. Exceptions that escape are written to Console.Error, which is not
        /// redirected.
        /// </summary>
        private static void Main(string[] args)
        {
            try
            {
                var rutaCarpetaEjecutable = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                var rutaArchivoLog = Path.Combine(rutaCarpetaEjecutable, "LogSesiones.txt");

                using (var streamWriter = new StreamWriter(new FileStream(rutaArchivoLog, FileMode.Create, FileAccess.Write, FileShare.None)))
                {
                    Console.SetOut(streamWriter);

                    // Inicio receives the ArgumentosInicio object built from the command line
                    // while the log writer is still open.
                    ConsoleApplication.RunProgram<ArgumentosInicio>(Inicio);
                }
            }
            catch (System.Exception excepcion)
            {
                Console.Error.WriteLine(excepcion.ToString());
            }
        }

        /// <summary>
        /// Holds empty defaults from the constructor until Inicio assigns the parsed arguments; the
        /// service endpoint is already open in that gap, so a LimpiaDatosSesion call then sees no
        /// configured folders and is rejected.
        /// </summary>
        private ArgumentosInicio argumentosInicio;

        private object candadoConsola;
        /// <summary>
        /// Serializes plugin copying so two sessions' threads never write into the Plugins folder
        /// at the same time.
        /// </summary>
        private object candadoActualizacionPlugins;

        /// <summary>
        /// Every cleanup thread started by startup or by a remote request; Inicio joins them before
        /// finishing.
        /// </summary>
        private List<Thread> hilos;

        private ServiceHost serviceHost;

        /// <summary>
        /// Opens the pipe endpoint during construction, so the service is live before Inicio has
        /// validated or even assigned the arguments.
        /// </summary>
        public Principal()
        {
            this.argumentosInicio = new ArgumentosInicio();

            this.candadoConsola = new Object();
            this.candadoActualizacionPlugins = new Object();

            this.hilos = new List<Thread>();

            Principal.Log("Registrando canal de escucha de procesos.");

            this.serviceHost = new ServiceHost(this);

            // Other processes reach this object at this local named-pipe address using streamed
            // transfer.
            this.serviceHost.AddServiceEndpoint(typeof(IServiciosAdministradorSesiones), new NetNamedPipeBinding() { TransferMode = TransferMode.Streamed }, "net.pipe://localhost/AdministradorSesionesMoira");

            this.serviceHost.Open();

            Principal.Log("Canal de escucha de procesos registrado.");
        }

        /// <summary>
        /// Only the process holding the named mutex goes on; a second instance waits up to 2
        /// seconds for it and returns silently otherwise. Construction of Principal happens before
        /// the try block, so a failure opening the service host propagates out of Inicio instead of
        /// being logged here.
        /// </summary>
        private static void Inicio(ArgumentosInicio argumentos)
        {
            var mutex = new Mutex(true, "AdministradorSesionMoira_3.0.0");

            if (!mutex.WaitOne(TimeSpan.FromSeconds(2.0), false))
            {
                return;
            }

            var principal = new Principal();

            principal.argumentosInicio = argumentos;

            try
            {
                Principal.Log("Validando argumentos de inicio del programa.");

                principal.ValidaArgumentosInicio();

                Principal.Log("Argumentos de inicio del programa validos.");

                Principal.Log("Limpiando sesiones temporales de Moira.");

                // A failure to start one folder's cleanup is swallowed so the remaining folders
                // are still processed.
                foreach (var rutaCarpetaSesion in principal.argumentosInicio.RutasCarpetasSesionesMoira)
                {
                    try
                    {
                        principal.LimpiaSesionMoiraAsincrono(Principal.ObtieneNumeroSesion(rutaCarpetaSesion), rutaCarpetaSesion);
                    }
                    catch (System.Exception)
                    { }
                }

                // Count is re-read on every pass, so threads appended by remote requests while
                // joining is under way are also joined.
                for (int i = 0; i < principal.hilos.Count; i++)
                {
                    principal.hilos[i].Join();
                }

                Principal.Log("Sesiones temporales de Moira limpiadas.");
            }
            catch (System.Exception excepcion)
            {
                Principal.Log("Error: " + excepcion.ToString());
            }

            Principal.Log("Terminado.");

            // Keeps the mutex reachable until the end, so it stays held by this process until all
            // cleanups have finished.
            GC.KeepAlive(mutex);
        }

        /// <summary>
        /// Takes the folder's last path segment and returns its first run of digits, e.g.
        /// "C:\Temp\Sesion12a3\" trims to "Sesion12a3", skips to "12a3" and yields "12". A name
        /// with no digits yields an empty string.
        /// </summary>
        private static string ObtieneNumeroSesion(string rutaCarpetaSesion)
        {
            return new string(Path.GetFileName(rutaCarpetaSesion.TrimEnd(Path.DirectorySeparatorChar)).SkipWhile(x => !char.IsDigit(x)).TakeWhile(char.IsDigit).ToArray());
        }

        /// <summary>
        /// Throws an ArgumentException at the first bad value. The executable file must exist, and
        /// each session folder must be non-blank, exist, and be neither the executable's folder,
        /// nor inside it, nor above it, because session folders are later deleted recursively. An
        /// empty folder list passes.
        /// </summary>
        private void ValidaArgumentosInicio()
        {
            if (string.IsNullOrWhiteSpace(this.argumentosInicio.RutaEjecutableMoira))
            {
                throw new ArgumentException("La ruta del ejecutable de Moira dado (" + this.argumentosInicio.RutaEjecutableMoira + ") no es una ruta de archivo valida.", "RutaEjecutableMoira");
            }

            var archivoEjecutableMoira = new FileInfo(this.argumentosInicio.RutaEjecutableMoira);

            if (!archivoEjecutableMoira.Exists)
            {
                throw new ArgumentException("No pudo encontrarse el ejecutable de Moira en la ruta dada (" + this.argumentosInicio.RutaEjecutableMoira + ").", "RutaEjecutableMoira");
            }

            foreach (var rutaCarpetaSesionMoira in this.argumentosInicio.RutasCarpetasSesionesMoira)
            {
                if (string.IsNullOrWhiteSpace(rutaCarpetaSesionMoira))
                {
                    throw new ArgumentException("La ruta de la carpeta de sesión temporal de Moira dada (" + rutaCarpetaSesionMoira + ") no es una ruta de carpeta valida.", "RutasCarpetasSesionesMoira");
                }

                var carpetaSesionMoira = new DirectoryInfo(rutaCarpetaSesionMoira);

                if (!carpetaSesionMoira.Exists)
                {
                    throw new ArgumentException("No pudo encontrarse la carpeta de sesión temporal de Moira dada (" + rutaCarpetaSesionMoira + ") en la ruta dada.", "RutasCarpetasSesionesMoira");
                }

                // Walks up the parents of rutaVerificar and compares each full name
                // case-insensitively with rutaBase, e.g. base C:\A and C:\A\B\C gives C:\A\B (no),
                // then C:\A (yes). Equal paths return false, so equality is checked separately
                // below.
                Func<string, string, bool> esSubdirectorio = (rutaBase, rutaVerificar) =>
                {
                    var carpetaBase = new DirectoryInfo(rutaBase);
                    var carpetaVerificar = new DirectoryInfo(rutaVerificar);

                    var esSubdir = false;

                    while (carpetaVerificar.Parent != null)
                    {
                        if (string.Compare(carpetaVerificar.Parent.FullName, carpetaBase.FullName, true) == 0)
                        {
                            esSubdir = true;
                            break;
                        }

                        carpetaVerificar = carpetaVerificar.Parent;
                    }

                    return esSubdir;
                };

                // Trailing separators are trimmed so that "C:\X\" and "C:\X" compare as equal in
                // the next check.
                var rutaCarpetaExeMoira = Path.GetDirectoryName(this.argumentosInicio.RutaEjecutableMoira).TrimEnd(Path.DirectorySeparatorChar);
                var rutaCarpetaSesionRecortada = rutaCarpetaSesionMoira.TrimEnd(Path.DirectorySeparatorChar);

                if (string.Compare(rutaCarpetaExeMoira, rutaCarpetaSesionRecortada, true) == 0)
                {
                    throw new ArgumentException("La ruta de la carpeta de sesión temporal de Moira dada (" + rutaCarpetaSesionMoira + ") tiene la misma ruta que el ejecutable de Moira, no se puede proseguir ya que se eliminaria el mismo ejecutable de Moira.", "RutasCarpetasSesionesMoira");
                }

                if (esSubdirectorio(rutaCarpetaExeMoira, rutaCarpetaSesionRecortada))
                {
                    throw new ArgumentException("La ruta de la carpeta de sesión temporal de Moira dada (" + rutaCarpetaSesionMoira + ") es un subdirectorio de la ruta de la carpeta con el ejecutable de Moira.", "RutasCarpetasSesionesMoira");
                }

                if (esSubdirectorio(rutaCarpetaSesionRecortada, rutaCarpetaExeMoira))
                {
                    throw new ArgumentException("La ruta de la carpeta de sesión temporal de Moira dada (" + rutaCarpetaSesionMoira + ") contiene la ruta de la carpeta con el ejecutable de Moira, no se puede proseguir ya que se eliminaria el mismo ejecutable de Moira.", "RutasCarpetasSesionesMoira");
                }
            }
        }

        /// <summary>
        /// Writes to Console.Out, which Main has pointed at the log file; it is called from the
        /// startup thread, the cleanup threads and service calls.
        /// </summary>
        private static void Log(string mensaje)
        {
            Console.WriteLine(" - General (" + DateTime.Now.ToString() + "): " + mensaje);
        }

        /// <summary>
        /// The session number is appended to "Sesion" with no space, e.g. " - Sesion12 (...):
        /// message".
        /// </summary>
        private static void Log(string sesion, string mensaje)
        {
            Console.WriteLine(" - Sesion" + sesion + " (" + DateTime.Now.ToString() + "): " + mensaje);
        }

        /// <summary>
        /// Prints every option with the given indent, then reads and validates one entry. A
        /// rejected entry or any exception from reading or validating prints a message and repeats
        /// the whole menu, so the loop ends only with an entry the validator accepted.
        /// </summary>
        public static Tipo MenuSeleccion<Tipo>(IEnumerable<string> opciones, string sangria, Func<Tipo> obtieneEntrada, Func<Tipo, bool> validadorEntrada)
        {
            Action<string, bool> escribir = (mensaje, nuevaLinea) =>
            {
                var texto = sangria + mensaje;

                if (nuevaLinea)
                {
                    Console.WriteLine(texto);
                }
                else
                {
                    Console.Write(texto);
                }
            };

            Tipo entrada = default(Tipo);

            bool repetir = false;

            do
            {
                try
                {
                    foreach (var opcion in opciones)
                    {
                        escribir(opcion, true);
                    }

                    escribir("Selecciona una opción: ", false);

                    entrada = obtieneEntrada();

                    if (!validadorEntrada(entrada))
                    {
                        throw new OpcionInvalidaSeleccionadaException();
                    }

                    repetir = false;
                }
                catch (OpcionInvalidaSeleccionadaException)
                {
                    repetir = true;

                    escribir("¡Opción invalida!" + Environment.NewLine, true);
                }
                catch (System.Exception excepcion)
                {
                    repetir = true;

                    escribir("¡Error!, la información del error es la siguiente: " + excepcion.ToString() + Environment.NewLine, true);
                }
            } while (repetir);

            return entrada;
        }

        /// <summary>
        /// The thread is added to hilos before Start so Inicio's join loop cannot miss it. Errors
        /// creating or starting it are logged, not rethrown. As a background thread, it does not
        /// keep the process alive by itself.
        /// </summary>
        private void LimpiaSesionMoiraAsincrono(string sesion, string rutaCarpetaSesionTemp)
        {
            try
            {
                Principal.Log(sesion, "Inicializando limpieza asíncrona de: " + rutaCarpetaSesionTemp);

                var hilo = new Thread(() => this.LimpiaSesionMoiraSincrono(sesion, rutaCarpetaSesionTemp));

                hilo.IsBackground = true;

                this.hilos.Add(hilo);

                hilo.Start();
            }
            catch (System.Exception excepcion)
            {
                Principal.Log(sesion, "Error: " + excepcion.ToString());
            }
        }

        /// <summary>
        /// Polls the session's Moira instance up to 20 times and sleeps 5 s after each positive
        /// answer, so it gives up after about 100 s plus call time and leaves the folder untouched.
        /// Once the instance is reported stopped, it copies plugins and deletes the folder.
        /// </summary>
        private void LimpiaSesionMoiraSincrono(string sesion, string rutaCarpetaSesionTemp)
        {
            Action<string> log = (m) => Principal.Log(sesion, m);

            log("Se limpiaran los datos de la sesión temporal, ubicada en " + rutaCarpetaSesionTemp);

            var moiraCerrado = false;

            for (int i = 0; i < 20; i++)
            {
                if (this.InstanciaMoiraEjecutandose(sesion))
                {
                    // Se presenta únicamente una vez.
                    if (i == 0)
                    {
                        // Logged only on the first check so that a long wait does not fill the
                        // log.
                        log("Esperando que la instancia de Moira se detenga...");
                    }

                    Thread.Sleep(5000);
                }
                else
                {
                    log("Instancia de Moira detenida, se procedera con la limpieza.");

                    moiraCerrado = true;

                    break;
                }
            }

            if (!moiraCerrado)
            {
                log("La instancia de Moira tardó demasiado en detenerse.");

                return;
            }

            try
            {
                if (Directory.Exists(rutaCarpetaSesionTemp))
                {
                    // Plugins are merged back into the executable's Plugins folder before the
                    // session folder is deleted, because the deletion removes PluginsTemp as well.
                    var rutaCarpetaTempPlugins = Path.Combine(rutaCarpetaSesionTemp, "PluginsTemp");

                    if (Directory.Exists(rutaCarpetaTempPlugins))
                    {
                        var carpetaTempPlugins = new DirectoryInfo(rutaCarpetaTempPlugins);

                        // Only DLLs directly inside PluginsTemp are copied; subfolders are
                        // ignored.
                        var archivosDll = carpetaTempPlugins.GetFiles("*.dll", SearchOption.TopDirectoryOnly);

                        var directorioPluginsOriginales = Path.Combine(Path.GetDirectoryName(this.argumentosInicio.RutaEjecutableMoira), "Plugins");

                        if (Directory.Exists(directorioPluginsOriginales))
                        {
                            lock (this.candadoActualizacionPlugins)
                            {
                                log("Actualizando plugins de sesión...");

                                foreach (var archivoDll in archivosDll)
                                {
                                    // Overwrites a DLL of the same name. A copy that throws (for
                                    // example, a locked file) jumps to the catch below and skips
                                    // the deletion, so the session folder is kept.
                                    archivoDll.CopyTo(Path.Combine(directorioPluginsOriginales, archivoDll.Name), true);
                                }

                                log("Plugins de sesión actualizados.");
                            }
                        }
                        else
                        {
                            log("No se pueden actualizar los plugins de la sesión ya que no se encontró la carpeta Plugins dentro de " + Path.GetDirectoryName(this.argumentosInicio.RutaEjecutableMoira));
                        }
                    }
                    else
                    {
                        log("No se encontró una carpeta de plugins temporales.");
                    }

                    log("Eliminando archivos temporales de la sesión...");

                    // Recursive delete of the whole session folder, including PluginsTemp.
                    Directory.Delete(rutaCarpetaSesionTemp, true);

                    log("Archivos temporales de sesión eliminados.");
                }
                else
                {
                    log("No se encontró la carpeta de sesión temporal " + rutaCarpetaSesionTemp + " por lo que no se procedera con la limpieza de la misma.");
                }
            }
            catch (System.Exception excepcion)
            {
                log("Ocurrió un error al intentar eliminar los datos, la información del error es la siguiente: " + excepcion.ToString());

                // Adds a blank line after the error so it stands apart in the log.
                Console.WriteLine();
            }
        }

        private Process[] InstanciasMoiraEjecutandose()
        {
            return Process.GetProcessesByName(Path.GetFileName(this.argumentosInicio.RutaEjecutableMoira));
        }

        private bool InstanciaMoiraEjecutandose(string sesion)
        {
            var resultado = false;

            using (var canal = new ChannelFactory<IBusquedaInstanciasMoira>(new NetNamedPipeBinding() { TransferMode = TransferMode.Streamed }, new EndpointAddress(@"net.pipe://localhost/Moira" + sesion)))
            {
                var busqueda = canal.CreateChannel();

                try
                {
                    Principal.Log(sesion, "Buscando instancia de Moira ejecutandose.");

                    if (busqueda.InstanciaMoira(sesion))
                    {
                        resultado = true;

                        Principal.Log(sesion, "Instancia de Moira ejecutandose encontrada.");
                    }
                    else
                    {
                        resultado = false;

                        Principal.Log(sesion, "Instancia de Moira ejecutandose no encontrada.");
                    }
                }
                catch (System.Exception excepcion)
                {
                    Principal.Log(sesion, "Error: " + excepcion.ToString());

                    resultado = false;
                }
                finally
                {
                    // The channel is closed whether the call succeeded or threw, before the
                    // ChannelFactory itself is disposed.
                    CanalComunicacionInterProcesos.CierraCanal(busqueda as ICommunicationObject);
                }
            }

            if (!resultado)
            {
                Thread.Sleep(5000);
            }

            return resultado;
        }

        private void DetieneInstanciaMoira(string sesion)
        {
        }

        /// <summary>
        /// Remote entry point. The folder is accepted only if its parent matches,
        /// case-insensitively, the parent of some folder given at startup; e.g. with C:\T\S1
        /// configured, C:\T\S7 is accepted with session number "7". The cleanup runs
        /// asynchronously, and all exceptions, including a rejection, are swallowed, so the caller
        /// never sees a failure.
        /// </summary>
        public void LimpiaDatosSesion(string rutaCarpetaSesion)
        {
            try
            {
                Principal.Log("Solicitada limpieza de instancia de Moira ejecutandose.");

                var carpetaSesion = new DirectoryInfo(rutaCarpetaSesion);

                if (!this.argumentosInicio.RutasCarpetasSesionesMoira.Any(x => string.Compare(new DirectoryInfo(x).Parent.FullName, carpetaSesion.Parent.FullName, true) == 0))
                {
                    throw new ArgumentException("La ruta de la carpeta de sesión temporal de Moira dada (" + rutaCarpetaSesion + ") no está en la carpeta de las sesiones temporales de Moira.", "rutaCarpetaSesion");
                }

                this.LimpiaSesionMoiraAsincrono(Principal.ObtieneNumeroSesion(rutaCarpetaSesion), rutaCarpetaSesion);

                Principal.Log("Solicitud de limpieza de instancia de Moira ejecutandose atendida.");
            }
            catch (System.Exception)
            {
            }
        }
    }

    /// <summary>
    /// Thrown by MenuSeleccion when the validator rejects an entry, so that case gets its own
    /// message.
    /// </summary>
    public class OpcionInvalidaSeleccionadaException : System.Exception
    {
        public OpcionInvalidaSeleccionadaException() : base("¡Opción invalida seleccionada!") { }
        public OpcionInvalidaSeleccionadaException(string mensaje) : base(mensaje) { }
    }

    /// <summary>
    /// Per DefaultArgName, an unnamed argument fills RutaEjecutableMoira. The aliases are M for the
    /// executable and C for the session folders.
    /// </summary>
    [CmdLineOptions(DefaultArgName = "RutaEjecutableMoira")]
    public class ArgumentosInicio : CmdLineObject
    {
        private string rutaEjecutableMoira;
        private string[] rutasCarpetasSesionesMoira;

        [Description("Ruta completa (incluye nombre de archivo) del ejecutable de Moira.")]
        [CmdLineArg(Alias = "M", Usage = "RutaEjecutableMoira")]
        public string RutaEjecutableMoira { get { return this.rutaEjecutableMoira; } set { this.rutaEjecutableMoira = value; } }

        [CmdLineArg(Alias = "C", Usage = "RutasCarpetasSesionesMoira")]
        [Description("Las rutas de carpeta de sesión temporales de Moira a eliminar.")]
        public string[] RutasCarpetasSesionesMoira { get { return this.rutasCarpetasSesionesMoira; } set { this.rutasCarpetasSesionesMoira = value; } }

        /// <summary>
        /// Non-null defaults let validation report a blank path instead of failing on null, and let
        /// loops over the folders run with none given.
        /// </summary>
        public ArgumentosInicio()
        {
            this.RutaEjecutableMoira = "";
            this.RutasCarpetasSesionesMoira = new string[0];
        }
    }
}
