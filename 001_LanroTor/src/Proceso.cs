/*
 * Runs a helper program with no window and returns its exit code, along with everything it wrote
 * to standard output and standard error merged into one text. Callers choose a time limit, extra
 * environment variables and a working folder, or use the short overload that passes none of them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace LanroTor
{
    // Ejecuta un programa por debajo y recoge lo que escribe.
    static class Proceso
    {
        // Devuelve el código de salida, -1 si pasó el tiempo o -2 si no arrancó.
        public static int Ejecutar(string exe, string args, int ms, out string salida,
            IDictionary<string, string> env, string carpeta)
        {
            // Both output events append to this one builder from thread-pool threads, so every
            // access, including the final read, takes a lock on it.
            StringBuilder sb = new StringBuilder();
            salida = "";
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;
                psi.StandardOutputEncoding = Encoding.UTF8;
                psi.StandardErrorEncoding = Encoding.UTF8;
                if (carpeta != null) psi.WorkingDirectory = carpeta;
                // Each key overrides or adds to the copy of the current environment that the child
                // starts with.
                if (env != null)
                    foreach (KeyValuePair<string, string> kv in env)
                        psi.EnvironmentVariables[kv.Key] = kv.Value;
                using (Process p = Process.Start(psi))
                {
                    p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e)
                    {
                        if (e.Data != null) lock (sb) sb.AppendLine(e.Data);
                    };
                    p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
                    {
                        if (e.Data != null) lock (sb) sb.AppendLine(e.Data);
                    };
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    if (!p.WaitForExit(ms))
                    {
                        // The process may already have ended between the timeout and this call, so
                        // a failure to kill it is ignored.
                        try { p.Kill(); } catch { }
                        lock (sb) salida = sb.ToString();
                        return -1;
                    }
                    // The untimed wait lets the asynchronous readers deliver their last lines
                    // before the text is collected.
                    p.WaitForExit();
                    lock (sb) salida = sb.ToString();
                    return p.ExitCode;
                }
            }
            catch (Exception ex)
            {
                // Start failures, such as a missing executable, return -2 with the exception
                // message as the output.
                salida = ex.Message;
                return -2;
            }
        }

        public static int Ejecutar(string exe, string args, int ms, out string salida)
        {
            return Ejecutar(exe, args, ms, out salida, null, null);
        }
    }
}
