/*
 * Detects which prerequisites are on the machine and reports each one as a Requisito with its
 * version, path and a detail line for display. Executables are found by walking this process's
 * PATH, joined with the user and machine PATH stored in the registry, plus known install folders.
 * Each hit is confirmed by running it with --version through Proceso. Python must also be 3.10 or
 * later and import its libraries, Claude Code is also asked for its sign-in status, and WebView2
 * is read only from the registry. When Entorno.Simulado is "nuevo" or "completo", the checks
 * return fixed answers without touching the machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LanroTor
{
    // Una pieza que el instalador prepara: presente, ausente o a medias.
    class Requisito
    {
        public string Id;
        public string Nombre;
        public string Detalle;
        public string Version;
        public string Ruta;
        public string Tam;
        /// <summary>
        /// LibreriasOk starts true, so only a failed library import can mark an otherwise present
        /// item as incomplete, and only the Python check tests imports.
        /// </summary>
        public bool Presente, LibreriasOk = true;
        /// <summary>
        /// True when the item is absent, or present but lacking libraries, for example Python 3.12
        /// found but failing its import check.
        /// </summary>
        public bool Falta { get { return !Presente || !LibreriasOk; } }
        /// <summary>
        /// Defaults to true, so every item starts selected.
        /// </summary>
        public bool Instalar = true;   // lo que el usuario ha marcado para preparar
    }

    // Comprueba lo que está en el equipo. Python se busca también en su carpeta de
    // instalación propia, y el PATH se completa con el del registro.
    static class Requisitos
    {
        private static string Expandir(string s)
        {
            return Environment.ExpandEnvironmentVariables(s ?? "");
        }

        /// <summary>
        /// Builds the ordered, duplicate-free list of folders to search: this process's PATH first,
        /// then the user PATH, then the machine PATH.
        /// </summary>
        public static List<string> Rutas()
        {
            List<string> lista = new List<string>();
            Action<string> añadir = delegate(string s)
            {
                // Registry values are read unexpanded, so variables like %USERPROFILE% are
                // expanded here. Each piece is trimmed of spaces and quotes, and empty pieces from
                // doubled semicolons are dropped. Duplicates are compared case-sensitively, so two
                // folders differing only by letter case both stay.
                foreach (string trozo in Expandir(s).Split(Path.PathSeparator))
                {
                    string v = trozo.Trim().Trim('"');
                    if (v.Length > 0 && !lista.Contains(v)) lista.Add(v);
                }
            };
            añadir(Environment.GetEnvironmentVariable("PATH"));
            // El instalador puede añadir la ruta por su cuenta y el proceso actual
            // no ve los cambios del entorno: se rellena desde el registro.
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Environment"))
                    if (k != null)
                        añadir(k.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string);
            }
            catch { }
            // A missing key or a failed read only leaves that source out; the list keeps whatever
            // was already gathered.
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment"))
                    if (k != null)
                        añadir(k.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string);
            }
            catch { }
            return lista;
        }

        // Busca un ejecutable en el PATH y en las carpetas extra.
        public static string Buscar(string nombre, params string[] extra)
        {
            // Extra folders go after the PATH, so a match on the PATH wins over one in the install
            // folders.
            List<string> dirs = Rutas();
            if (extra != null) dirs.AddRange(extra);
            foreach (string d in dirs)
            {
                // El alias de tienda de Windows no es un Python instalado.
                if (d.IndexOf("WindowsApps", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // Within one folder, .exe wins over .cmd and .bat, and the first folder holding
                // any of them decides the result.
                foreach (string ext in new string[] { ".exe", ".cmd", ".bat" })
                {
                    string c = Path.Combine(d, nombre + ext);
                    if (File.Exists(c)) return c;
                }
            }
            return null;
        }

        private static string Version(string exe, string args)
        {
            string salida;
            int r = Proceso.Ejecutar(exe, args, 20000, out salida);
            // Any nonzero exit counts as no usable version, including a timeout (-1) or a failed
            // start (-2).
            if (r != 0) return null;
            return salida.Trim();
        }

        public static Requisito Python()
        {
            Requisito q = new Requisito();
            q.Id = "python"; q.Nombre = "Python 3.10 o superior"; q.Tam = Datos.PythonTam;
            if (Entorno.Simulado == "nuevo") { q.Detalle = "No está instalado"; return q; }
            if (Entorno.Simulado == "completo")
            {
                q.Presente = true; q.Version = "3.12.10";
                q.Detalle = "Ya instalado · 3.12.10"; return q;
            }
            // Carpeta habitual del instalador oficial para este usuario.
            List<string> casa = new List<string>();
            // The per-user folders of the official installer, such as one named Python312, are
            // added as extra search folders. A failure to list them is ignored.
            try
            {
                string raiz = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                           "Programs", "Python");
                if (Directory.Exists(raiz))
                    foreach (string d in Directory.GetDirectories(raiz, "Python3*"))
                        casa.Add(d);
            }
            catch { }
            string py = Buscar("python", casa.ToArray());
            if (py != null)
            {
                string v = Version(py, "--version");
                // A null from Version skips the regex. The match then needs major 3 and minor 10
                // or more: "Python 3.12.4" passes, while "Python 3.9.13" fails and the item is
                // reported as not installed with no path.
                Match m = v == null ? null : Regex.Match(v, @"Python (\d+)\.(\d+)\.(\d+)");
                if (m != null && m.Success && int.Parse(m.Groups[1].Value) == 3 && int.Parse(m.Groups[2].Value) >= 10)
                {
                    q.Presente = true; q.Ruta = py;
                    q.Version = m.Groups[1].Value + "." + m.Groups[2].Value + "." + m.Groups[3].Value;
                    string falta;
                    // The one-line import exits nonzero if any of the five modules is missing.
                    // That leaves the item present but with Falta true.
                    q.LibreriasOk = Proceso.Ejecutar(py, "-c \"import docx, pptx, openpyxl, PIL, imageio_ffmpeg\"", 30000, out falta) == 0;
                    q.Detalle = "Ya instalado · " + q.Version +
                        (q.LibreriasOk ? "" : " · faltan las librerías de Word, Excel, PowerPoint y vídeo");
                    return q;
                }
            }
            q.Detalle = "No está instalado"; return q;
        }

        public static Requisito Git()
        {
            Requisito q = new Requisito();
            q.Id = "git"; q.Nombre = "Git"; q.Tam = Datos.GitTam;
            if (Entorno.Simulado == "nuevo") { q.Detalle = "No está instalado"; return q; }
            if (Entorno.Simulado == "completo")
            {
                q.Presente = true; q.Version = "2.47.1";
                q.Detalle = "Ya instalado · 2.47.1"; return q;
            }
            // Git is looked up on the PATH first, then in its machine-wide and per-user install
            // folders.
            string carpeta = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string cuenta = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string git = Buscar("git", Path.Combine(carpeta, "Git", "cmd"),
                                       Path.Combine(cuenta, "Programs", "Git", "cmd"));
            if (git != null)
            {
                string v = Version(git, "--version");
                if (v != null)
                {
                    Match m = Regex.Match(v, @"git version ([\d\.]+)");
                    q.Presente = true; q.Ruta = git;
                    // If the output lacks the "git version" pattern, the whole trimmed output is
                    // kept as the version.
                    q.Version = m.Success ? m.Groups[1].Value : v;
                    q.Detalle = "Ya instalado · " + q.Version;
                    return q;
                }
            }
            q.Detalle = "No está instalado"; return q;
        }

        // Devuelve la versión de WebView2 instalada, o null si no está.
        public static string WebView2()
        {
            if (Entorno.Simulado == "nuevo") return null;
            if (Entorno.Simulado == "completo") return "130.0";
            // La clave no tiene el mismo nombre en 32 y en 64 bits: se comprueban las dos vistas.
            string[] rutas = {
                @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"
            };
            // The machine hive is read before the user hive, and in each one the native path
            // before the WOW6432Node path; the first usable value wins.
            foreach (RegistryKey raiz in new RegistryKey[] { Registry.LocalMachine, Registry.CurrentUser })
                foreach (string ruta in rutas)
                {
                    try
                    {
                        using (RegistryKey k = raiz.OpenSubKey(ruta))
                        {
                            string v = k == null ? null : k.GetValue("pv") as string;
                            if (!string.IsNullOrEmpty(v) && v != "0.0.0.0") return v;
                        }
                    }
                    catch { }
                }
            return null;
        }

        /// <summary>
        /// Searches the PATH first, then the .local\bin folder under Entorno.Perfil, then the npm
        /// folder in roaming application data.
        /// </summary>
        public static string RutaClaude()
        {
            return Buscar("claude", Path.Combine(Entorno.Perfil, ".local", "bin"),
                                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm"));
        }

        public static Requisito Claude()
        {
            Requisito q = new Requisito();
            q.Id = "claude"; q.Nombre = "Claude Code"; q.Tam = Datos.ClaudeTam;
            if (Entorno.Simulado == "nuevo") { q.Detalle = "No está instalado"; return q; }
            if (Entorno.Simulado == "completo")
            {
                q.Presente = true; q.Version = "2.1.304";
                q.Detalle = "Ya instalado · 2.1.304"; return q;
            }
            string c = RutaClaude();
            if (c != null)
            {
                string v = Version(c, "--version");
                if (v != null)
                {
                    // Takes the first dotted triple found anywhere in the output; without one, the
                    // trimmed output is used.
                    Match m = Regex.Match(v, @"([\d]+\.[\d]+\.[\d]+)");
                    q.Presente = true; q.Ruta = c;
                    q.Version = m.Success ? m.Groups[1].Value : v.Trim();
                    q.Detalle = "Ya instalado · " + q.Version;
                    return q;
                }
            }
            q.Detalle = "No está instalado"; return q;
        }

        /// <summary>
        /// Runs the found executable with "auth status" and treats the user as signed in only when
        /// the exit code is 0 and the output contains "loggedIn": true, with any spaces around the
        /// colon.
        /// </summary>
        public static bool ClaudeConSesion()
        {
            if (Entorno.Simulado == "nuevo") return false;
            if (Entorno.Simulado == "completo") return true;
            string c = RutaClaude();
            if (c == null) return false;
            string salida;
            int r = Proceso.Ejecutar(c, "auth status", 20000, out salida);
            return r == 0 && Regex.IsMatch(salida, "\"loggedIn\"\\s*:\\s*true");
        }
    }
}
