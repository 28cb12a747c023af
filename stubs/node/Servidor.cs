/*
 * Stand-in for the Node.js runtime running the Studio app, another program that is not part of
 * this project. The installer's payload carries it as runtime/node.exe, and the launcher starts it
 * as `node.exe "app/studio/servidor.mjs"` with the STUDIO_* data folders in the environment. It
 * makes those folders, listens on 127.0.0.1:4545 (Datos.Puerto) and answers every request with a
 * page naming the folders and the script it was given, until it is killed.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace LanroTor.Sustitutos
{
    static class Servidor
    {
        static void Main(string[] args)
        {
            var pagina = new StringBuilder("<!doctype html><meta charset=\"utf-8\"><title>DL Studio</title>");
            pagina.Append("<h1>DL Studio (sustituto)</h1><p>Script: " + WebUtility.HtmlEncode(args.Length > 0 ? Path.GetFullPath(args[0]) : "") + "</p><ul>");
            foreach (string v in new[] { "STUDIO_PROYECTOS", "STUDIO_CLIENTES", "STUDIO_DATAROOM", "STUDIO_EMPRESA", "STUDIO_REGISTRO" })
            {
                string carpeta = Environment.GetEnvironmentVariable(v);
                if (string.IsNullOrEmpty(carpeta)) continue;
                Directory.CreateDirectory(carpeta);
                pagina.Append("<li>" + v + " = " + WebUtility.HtmlEncode(carpeta) + "</li>");
            }
            byte[] cuerpo = Encoding.UTF8.GetBytes(pagina.Append("</ul>").ToString());
            var escucha = new HttpListener();
            escucha.Prefixes.Add("http://127.0.0.1:4545/");
            escucha.Start();
            while (true)
            {
                HttpListenerContext c = escucha.GetContext();
                c.Response.ContentType = "text/html; charset=utf-8";
                c.Response.OutputStream.Write(cuerpo, 0, cuerpo.Length);
                c.Response.Close();
            }
        }
    }
}
