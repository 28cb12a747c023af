/*
 * The launcher's jobs, started from a folder that the installer filled: it starts the Studio
 * stand-in with the data folders from config.ini, leaves alone a server that already answers,
 * stops with its message when files are missing, and opens the saved session address only when
 * it is this computer's.
 */
extern alias lanzador;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace LanroTor.Tests
{
    /// <summary>
    /// Each test starts the installer from scratch inside a Raiz, so the program folder, config.ini
    /// and the data folders all live under that test's temporary root and are removed by
    /// Raiz.Dispose.
    /// </summary>
    public class LanzadorTests
    {
        // Instala en la carpeta de prueba y devuelve la carpeta del programa.
        static string Instalado()
        {
            // The test stops here if the install fails, because every later step runs against the
            // folder the install fills.
            var op = new Opciones { SinRequisitos = true, Escritorio = false, Inicio = false };
            Assert.True(new Instalacion(op).Ejecutar());
            return op.Carpeta;
        }

        static Process Lanzar(string carpeta)
        {
            // Only LANROTOR_SIN_VENTANA is added. Everything else, including LANROTOR_PRUEBA_RAIZ
            // set by Raiz, is inherited from the test process, so the launcher sees the same test
            // root.
            return Ayuda.Arrancar(Path.Combine(carpeta, "DORLABEX Studio.exe"), "", "LANROTOR_SIN_VENTANA=1");
        }

        static string Pagina()
        {
            // A WebException, such as when nothing listens on the port, becomes null, so Pagina
            // also works as a probe for whether anything is serving.
            try { using (var w = new WebClient { Encoding = System.Text.Encoding.UTF8 }) return w.DownloadString("http://127.0.0.1:" + Datos.Puerto + "/"); }
            catch (WebException) { return null; }
        }

        // Los servidores que se arrancaron desde esta carpeta.
        static Process[] Servidores(string carpeta)
        {
            // Servers are recognised by the full path of this folder's node.exe in their command
            // line, which keeps processes started from other folders out of the count.
            string node = Path.Combine(carpeta, "runtime", "node.exe");
            // Entries of /proc whose names are all digits are process ids. A process can end
            // between listing and reading its cmdline, so that IOException counts as not a match.
            return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(d => d.All(char.IsDigit))
                .Where(d => { try { return File.ReadAllText("/proc/" + d + "/cmdline").Contains(node); } catch (IOException) { return false; } })
                .Select(d => Process.GetProcessById(int.Parse(d))).ToArray();
        }

        static void Parar(Process lanzador, string carpeta)
        {
            // Kill throws InvalidOperationException when the launcher has already exited, and that
            // case is ignored.
            try { lanzador.Kill(); } catch (InvalidOperationException) { }
            // Kill ends only the launcher process, so the node servers it started are found by
            // path and killed one by one.
            foreach (Process p in Servidores(carpeta)) p.Kill();
        }

        [Fact]
        public void Arranca_Studio_con_las_carpetas_de_config_ini()
        {
            using (var r = new Raiz())
            {
                // Nothing may answer on the port beforehand, so any page seen later can only come
                // from this launch.
                Assert.Null(Pagina());
                string carpeta = Instalado(), datos = Path.Combine(r.Ruta, "otros datos");
                File.WriteAllText(Path.Combine(carpeta, "config.ini"), "datos = " + datos);
                Process l = Lanzar(carpeta);
                try
                {
                    string pagina = null;
                    // The assignment inside the condition keeps the last page fetched, so the
                    // assertions below check the page that ended the wait.
                    Assert.True(Ayuda.Esperar(() => (pagina = Pagina()) != null));
                    Assert.Contains(Path.Combine(carpeta, "app", "studio", "servidor.mjs"), pagina);
                    Assert.Contains("STUDIO_PROYECTOS = " + Path.Combine(datos, "proyectos"), pagina);
                    Assert.True(Directory.Exists(Path.Combine(datos, "registro")));
                    // Exactly one node process from this folder, so the launcher started a single
                    // server.
                    Assert.Single(Servidores(carpeta));
                }
                finally { Parar(l, carpeta); }
            }
        }

        [Fact]
        public void Con_un_servidor_ya_en_marcha_no_arranca_otro()
        {
            using (new Raiz())
            {
                string carpeta = Instalado();
                // The listener takes Datos.Puerto on the loopback address, so the launcher finds
                // something already answering there.
                var escucha = new TcpListener(IPAddress.Loopback, Datos.Puerto);
                escucha.Start();
                Process l = Lanzar(carpeta);
                try
                {
                    // La primera llamada decide si arranca el servidor; la segunda ya es la espera.
                    int llamadas = 0;
                    // Each pending connection is accepted and closed at once. The wait ends on the
                    // second one, showing the launcher went on to waiting instead of starting a
                    // server.
                    Assert.True(Ayuda.Esperar(() => { if (escucha.Pending()) { escucha.AcceptTcpClient().Close(); llamadas++; } return llamadas == 2; }));
                    Assert.Empty(Servidores(carpeta));
                    Assert.False(l.HasExited);
                }
                finally { Parar(l, carpeta); escucha.Stop(); }
            }
        }

        [Fact]
        public void Sin_el_runtime_avisa_y_sale_con_1()
        {
            using (new Raiz())
            {
                string carpeta = Instalado();
                File.Delete(Path.Combine(carpeta, "runtime", "node.exe"));
                using (Process l = Lanzar(carpeta))
                {
                    // El aviso es una ventana "DL Studio"; Intro lo acepta.
                    string salida;
                    // With --sync, xdotool waits until a window titled exactly "DL Studio" exists
                    // before sending Return. The test expects xdotool to exit with 0 within 20000
                    // ms.
                    Assert.Equal(0, Proceso.Ejecutar("xdotool", "search --sync --name \"^DL Studio$\" key Return", 20000, out salida));
                    Assert.True(l.WaitForExit(20000));
                    Assert.Equal(1, l.ExitCode);
                }
            }
        }

        [Fact]
        public void La_sesion_guardada_solo_se_abre_si_es_de_este_ordenador()
        {
            using (new Raiz())
            {
                Directory.CreateDirectory(Entorno.StudioHome);
                string url = Path.Combine(Entorno.StudioHome, "entrar.url");
                string sesion = "http://127.0.0.1:4545/?entrar=" + new string('a', 32);
                File.WriteAllText(url, sesion + "\n");
                // The trailing newline written to entrar.url is not part of the expected address,
                // so the value read back is trimmed.
                Assert.Equal(sesion, lanzador::LanroTor.Lanzador.Direccion);
                File.WriteAllText(url, "http://otro.example:4545/?entrar=" + new string('a', 32));
                // For another host the saved address is not used, and only the local base address
                // without the session query is returned.
                Assert.Equal("http://127.0.0.1:4545", lanzador::LanroTor.Lanzador.Direccion);
            }
        }
    }
}
