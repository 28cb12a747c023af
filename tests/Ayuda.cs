/*
 * What the tests share: a test folder that LANROTOR_PRUEBA_RAIZ points at while a test runs, the
 * built programs started as child processes, the wizard's private fields and methods, and waiting
 * on a condition while Windows Forms messages are pumped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

// Las pruebas cambian variables de entorno del proceso: van de una en una.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LanroTor.Tests
{
    sealed class Raiz : IDisposable
    {
        public readonly string Ruta = Path.Combine(Path.GetTempPath(), "lanrotor-prueba-" + Guid.NewGuid().ToString("N"));

        public Raiz(string simular = null)
        {
            Directory.CreateDirectory(Ruta);
            Environment.SetEnvironmentVariable("LANROTOR_PRUEBA_RAIZ", Ruta);
            Environment.SetEnvironmentVariable("LANROTOR_SIMULAR", simular);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("LANROTOR_PRUEBA_RAIZ", null);
            Environment.SetEnvironmentVariable("LANROTOR_SIMULAR", null);
            try { Directory.Delete(Ruta, true); } catch { }
        }
    }

    static class Ayuda
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", "stubs"));

        /// <summary>
        /// Starts a built program with the test's environment plus "NAME=value" pairs, capturing
        /// standard error.
        /// </summary>
        public static Process Arrancar(string exe, string args, params string[] entorno)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(exe) };
            foreach (string e in entorno) psi.EnvironmentVariables[e.Substring(0, e.IndexOf('='))] = e.Substring(e.IndexOf('=') + 1);
            return Process.Start(psi);
        }

        public static int Correr(string exe, string args, out string error, params string[] entorno)
        {
            using (Process p = Arrancar(exe, args, entorno))
            {
                error = p.StandardError.ReadToEnd();
                Assert(p.WaitForExit(120000), exe + " no terminó");
                return p.ExitCode;
            }
        }

        public static T Campo<T>(object o, string nombre)
        {
            return (T)o.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static object Llamar(object o, string metodo, params object[] args)
        {
            return o.GetType().GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }

        // Espera a que se cumpla la condición sin dejar de atender la interfaz.
        public static bool Esperar(Func<bool> condicion, int ms = 20000)
        {
            var reloj = Stopwatch.StartNew();
            while (!condicion())
            {
                if (reloj.ElapsedMilliseconds > ms) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        // Todos los controles de c, también los de dentro de paneles.
        public static IEnumerable<Control> Todos(Control c)
        {
            foreach (Control x in c.Controls)
            {
                yield return x;
                foreach (Control y in Todos(x)) yield return y;
            }
        }

        static void Assert(bool ok, string texto) { if (!ok) throw new TimeoutException(texto); }
    }
}
