// Replacement for the command line part of BizArk.Core, which no package registry here serves:
// only what AdminSesionesMoira uses. "/" and a property's name or alias starts its values; an
// array property takes every value up to the next name; values before any name go to DefaultArgName.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BizArk.Core.CmdLine
{
    public abstract class CmdLineObject
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class CmdLineOptionsAttribute : Attribute
    {
        public string DefaultArgName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class CmdLineArgAttribute : Attribute
    {
        public string Alias { get; set; }

        public string Usage { get; set; }
    }

    public static class ConsoleApplication
    {
        public static void RunProgram<T>(Action<T> programa) where T : CmdLineObject, new()
        {
            try
            {
                programa(ConsoleApplication.LeeArgumentos<T>(Environment.GetCommandLineArgs().Skip(1)));
            }
            catch (Exception excepcion)
            {
                Console.WriteLine(excepcion.ToString());
            }
        }

        private static T LeeArgumentos<T>(IEnumerable<string> argumentos) where T : CmdLineObject, new()
        {
            var opciones = (CmdLineOptionsAttribute)Attribute.GetCustomAttribute(typeof(T), typeof(CmdLineOptionsAttribute));
            var propiedad = opciones == null ? null : typeof(T).GetProperty(opciones.DefaultArgName);
            var valores = new Dictionary<PropertyInfo, List<string>>();

            foreach (var argumento in argumentos)
            {
                var nombre = argumento.StartsWith("/") ? argumento.Substring(1) : null;
                var nombrada = nombre == null ? null : typeof(T).GetProperties().FirstOrDefault(p =>
                {
                    var atributo = (CmdLineArgAttribute)Attribute.GetCustomAttribute(p, typeof(CmdLineArgAttribute));

                    return string.Equals(p.Name, nombre, StringComparison.OrdinalIgnoreCase) || (atributo != null && string.Equals(atributo.Alias, nombre, StringComparison.OrdinalIgnoreCase));
                });

                propiedad = nombrada ?? propiedad;

                if (propiedad == null)
                {
                    throw new ArgumentException("El argumento " + argumento + " no sigue a ningún nombre de argumento.");
                }

                if (!valores.ContainsKey(propiedad))
                {
                    valores[propiedad] = new List<string>();
                }

                if (nombrada == null)
                {
                    valores[propiedad].Add(argumento);
                }
            }

            var objeto = new T();

            foreach (var par in valores)
            {
                par.Key.SetValue(objeto, par.Key.PropertyType.IsArray ? (object)par.Value.ToArray() : par.Value.LastOrDefault() ?? "");
            }

            return objeto;
        }
    }
}
