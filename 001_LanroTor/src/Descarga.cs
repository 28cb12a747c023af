/*
 * Fetches files and short texts over HTTPS and checks the Authenticode signature of a downloaded
 * file. Bajar streams the body to disk in 80 KB chunks and reports progress after each chunk.
 * FirmaValida asks PowerShell for the signature status through Proceso.
 */
using System;
using System.IO;
using System.Net;

namespace LanroTor
{
    static class Descarga
    {
        // Bajada por HTTPS con TLS 1.2.
        public static void Bajar(string url, string destino, Action<long, long> progreso, Func<bool> cancelado)
        {
            // The protocol setting applies to the whole process, and a failure to set it is
            // ignored.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            Directory.CreateDirectory(Path.GetDirectoryName(destino));
            HttpWebRequest pet = (HttpWebRequest)WebRequest.Create(url);
            pet.UserAgent = "LanroTor-Instalador/" + Datos.Version;
            pet.AllowAutoRedirect = true;
            pet.Timeout = 30000;
            pet.ReadWriteTimeout = 60000;
            using (HttpWebResponse resp = (HttpWebResponse)pet.GetResponse())
            using (Stream orig = resp.GetResponseStream())
            using (FileStream fuera = File.Create(destino))
            {
                byte[] buf = new byte[81920];
                // ContentLength is -1 when the server sends no length, so the progress callback
                // can receive a total of -1.
                long total = resp.ContentLength, hechos = 0;
                int n;
                while ((n = orig.Read(buf, 0, buf.Length)) > 0)
                {
                    // Cancellation is checked after each read and before writing, and throwing
                    // here closes the response and the file through the using blocks.
                    if (cancelado()) throw new OperationCanceledException();
                    fuera.Write(buf, 0, n);
                    hechos += n;
                    progreso(hechos, total);
                }
            }
        }

        /// <summary>
        /// Returns the whole response body as UTF-8 text with surrounding whitespace removed.
        /// </summary>
        public static string Texto(string url)
        {
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            HttpWebRequest pet = (HttpWebRequest)WebRequest.Create(url);
            pet.UserAgent = "LanroTor-Instalador/" + Datos.Version;
            pet.Timeout = 30000;
            using (WebResponse resp = pet.GetResponse())
            using (StreamReader r = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
                return r.ReadToEnd().Trim();
        }

        // Se comprueba con la firma de Windows, que no se deja imitar mirando un
        // nombre de archivo ni su peso.
        public static string FirmaValida(string archivo)
        {
            string salida;
            // Single quotes in the path are doubled so the path stays inside PowerShell's
            // single-quoted literal. The script prints the status and the signer subject separated
            // by "|".
            int r = Proceso.Ejecutar("powershell.exe",
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" +
                "$s = Get-AuthenticodeSignature -LiteralPath '" + archivo.Replace("'", "''") + "'; " +
                "$s.Status.ToString() + '|' + $s.SignerCertificate.Subject\"", 60000, out salida);
            salida = (salida ?? "").Trim();
            // Only a zero exit with output starting with "Valid" returns that text; any other
            // status, failure or timeout returns null.
            return r == 0 && salida.StartsWith("Valid") ? salida : null;
        }
    }
}
