/*
 * Appends timestamped lines to the log under a lock, creating its folder first, then passes the
 * line to AlEscribir if set; failures are swallowed.
 */
using System;
using System.IO;
using System.Text;

namespace LanroTor {
internal static class Registro {
    static readonly object cierre = new object();
    public static Action<string> AlEscribir;   // lo conecta la interfaz

    public static void Escribir(string texto) {
        string linea = DateTime.Now.ToString("HH:mm:ss") + "  " + texto;
        try {
            lock (cierre) {
                Directory.CreateDirectory(Entorno.StudioHome);
                File.AppendAllText(Entorno.Log, linea + Environment.NewLine, Encoding.UTF8);
            }
        } catch {}
        // Copied to a local so a concurrent unset can't clear it between the check and the call.
        var a = AlEscribir;
        if (a != null) { try { a(linea); } catch {} }
    }
}
}
