/*
 * The install itself, run by the wizard or the unattended run with the choices in Opciones. Eight
 * steps run in order: copy the program out of the embedded studio.zip and write config.ini, make
 * the data folders, the shortcuts, Python, Git, Claude Code, the Python libraries and the
 * uninstall entry. Every change of a step goes to AlCambiar and the log, and progress over the
 * whole install goes to AlProgreso. A failed shortcut, prerequisite, library or uninstall entry is
 * only a warning in Avisos; a failed copy or data folder, or Cancelar, removes what this run
 * created and makes Ejecutar return false with the reason in Error. In demo mode the steps are
 * only simulated and nothing is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Microsoft.Win32;

namespace LanroTor
{
    // Lo que se va a instalar y dónde; lo rellenan las pantallas o los interruptores.
    class Opciones
    {
        public bool Demo;
        public string Carpeta = Entorno.CarpetaPorDefecto;
        public string Datos = Entorno.DatosPorDefecto;
        public bool Escritorio = true, Inicio = true, RegistroAnonimo;
        public Requisito Python, Git, Claude;
        public bool InstalarPython = true, InstalarGit = true, InstalarClaude = true, SinRequisitos;
    }

    enum Estado { Pendiente, Haciendo, Hecho, Omitido, Aviso, Error }

    class Paso
    {
        public string Titulo;
        public Estado Estado;
        public string Detalle;
    }

    class Instalacion
    {
        public readonly List<Paso> Pasos = new List<Paso>();
        public readonly List<string> Avisos = new List<string>();
        public Action<Paso> AlCambiar;
        public Action<int, string> AlProgreso;
        public string Error;

        readonly Opciones op;
        /// <summary>
        /// The topmost path of each folder or file that did not exist before this run, in the
        /// order made; Deshacer removes them in reverse.
        /// </summary>
        readonly List<string> creados = new List<string>();
        volatile bool cancelado;
        int actual;

        public Instalacion(Opciones op)
        {
            this.op = op;
            foreach (string t in new[] { "Copiar DORLABEX Studio", "Crear tus carpetas de datos", "Accesos directos", "Python",
                                         "Git", "Claude Code", "Librerías de Python", "Registrar el desinstalador" })
                Pasos.Add(new Paso { Titulo = t });
        }

        // Lo ve el paso en marcha en su próxima comprobación.
        public void Cancelar() { cancelado = true; }

        public bool Ejecutar()
        {
            Escribir("Instalando " + Datos.Nombre + " " + Datos.Version + " en " + op.Carpeta + " (datos en " + op.Datos + ")");
            Action[] trabajos = { Programa, CarpetasDeDatos, AccesosDirectos, InstalarPython, InstalarGit, InstalarClaude, Librerias, Desinstalador };
            for (actual = 0; actual < Pasos.Count; actual++)
            {
                Paso p = Pasos[actual];
                Poner(p, Estado.Haciendo, null);
                try
                {
                    if (cancelado) throw new OperationCanceledException();
                    string motivo = Omitir(actual);
                    if (motivo != null) Poner(p, Estado.Omitido, motivo);
                    else
                    {
                        if (op.Demo) Simular(); else trabajos[actual]();
                        Poner(p, Estado.Hecho, null);
                    }
                }
                catch (OperationCanceledException)
                {
                    return Fallar(p, "Cancelado", "Has cancelado la instalación.");
                }
                catch (Exception ex)
                {
                    // Sin el programa o sin la carpeta de datos no hay instalación; lo demás se
                    // avisa y se sigue.
                    if (actual < 2) return Fallar(p, "No se pudo hacer", "No se pudo completar «" + p.Titulo + "»: " + ex.Message);
                    Avisos.Add(p.Titulo + ": " + ex.Message);
                    Poner(p, Estado.Aviso, "No se pudo hacer");
                }
                Progreso(100, null);
            }
            Escribir(Avisos.Count == 0 ? "Instalación terminada" : "Instalación terminada con " + Avisos.Count + " aviso(s)");
            return true;
        }

        /// <summary>
        /// The reason to skip step i, or null to run it: nothing ticked, a prerequisite already
        /// present, prerequisites turned off, no Python for the libraries, or test mode for the
        /// registry.
        /// </summary>
        string Omitir(int i)
        {
            switch (i)
            {
                case 2: return op.Escritorio || op.Inicio ? null : "No marcado";
                case 3: return Omitir(op.Python, op.InstalarPython);
                case 4: return Omitir(op.Git, op.InstalarGit);
                case 5: return Omitir(op.Claude, op.InstalarClaude);
                case 6:
                    if (op.SinRequisitos) return "Requisitos desactivados";
                    if (op.Python == null || !op.Python.Presente) return "Falta Python";
                    return op.Python.LibreriasOk ? "Ya estaban instaladas" : null;
                case 7: return Entorno.Prueba ? "Modo de prueba" : null;
            }
            return null;
        }

        string Omitir(Requisito q, bool marcado)
        {
            if (q != null && q.Presente) return "Ya estaba instalado";
            if (op.SinRequisitos) return "Requisitos desactivados";
            return marcado ? null : "No marcado";
        }

        void Programa()
        {
            Apuntar(op.Carpeta);
            using (Stream zip = Archivos.Recurso("studio.zip"))
            {
                if (zip == null) throw new IOException("el instalador no lleva el programa dentro");
                Directory.CreateDirectory(op.Carpeta);
                Archivos.Extraer(zip, op.Carpeta, (pc, nombre) => Progreso(pc, "Copiando " + nombre), () => cancelado);
            }
            // Lanzador lee aquí dónde están los datos.
            File.WriteAllText(Path.Combine(op.Carpeta, "config.ini"),
                "datos = " + op.Datos + Environment.NewLine + "registro_anonimo = " + (op.RegistroAnonimo ? "1" : "0") + Environment.NewLine);
        }

        // Las mismas carpetas que el lanzador pasa al servidor.
        void CarpetasDeDatos()
        {
            Apuntar(op.Datos);
            foreach (string c in new[] { "proyectos", "clientes", "dataroom", "empresa", "registro" })
                Directory.CreateDirectory(Path.Combine(op.Datos, c));
        }

        string Exe { get { return Path.Combine(op.Carpeta, "DORLABEX Studio.exe"); } }

        void AccesosDirectos()
        {
            foreach (string carpeta in new[] { op.Escritorio ? Entorno.Escritorio : null, op.Inicio ? Entorno.MenuInicio : null })
            {
                if (carpeta == null) continue;
                string lnk = Acceso(carpeta);
                Apuntar(lnk);
                Accesos.Crear(lnk, Exe, null, op.Carpeta, null, "Abre DORLABEX Studio");
            }
        }

        static string Acceso(string carpeta) { return Path.Combine(carpeta, "DORLABEX Studio.lnk"); }

        void InstalarPython()
        {
            Instalador("Python", Datos.PythonUrl, Datos.PythonTam, "/quiet InstallAllUsers=0 PrependPath=1");
            // Se busca de nuevo: Requisitos.Rutas lee el PATH que el instalador acaba de cambiar.
            op.Python = Requisitos.Python();
        }

        void InstalarGit() { Instalador("Git", Datos.GitUrl, Datos.GitTam, "/VERYSILENT /NORESTART /CURRENTUSER"); }

        void InstalarClaude()
        {
            Progreso(10, "Instalando Claude Code… descarga de " + Datos.ClaudeTam);
            Lanzar("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + Datos.ClaudeScript + "\"");
        }

        void Librerias()
        {
            Progreso(10, "Instalando las librerías de Python…");
            try { Lanzar(op.Python.Ruta, "-m pip install --user " + string.Join(" ", Datos.LibsPython)); }
            catch (Exception ex) { throw new Exception(ex.Message + " (no impiden instalar)"); }
        }

        /// <summary>
        /// Downloads an official installer into Entorno.Descargas, runs it only when its signature
        /// is valid, and then runs it for this user with no questions.
        /// </summary>
        void Instalador(string nombre, string url, string tam, string argumentos)
        {
            string archivo = Path.Combine(Entorno.Descargas, Path.GetFileName(url));
            Apuntar(archivo);
            try
            {
                Descarga.Bajar(url, archivo, (hechos, total) =>
                    Progreso(total > 0 ? (int)(hechos * 70 / total) : 0, "Descargando " + nombre + "… " + hechos / 1048576 + " de " + tam),
                    () => cancelado);
            }
            catch (WebException ex) { throw new Exception("no se pudo descargar: " + ex.Message); }
            Progreso(75, "Comprobando la firma de " + nombre + "…");
            if (Descarga.FirmaValida(archivo) == null) throw new Exception("la firma del instalador no es válida; no se ha ejecutado");
            Progreso(80, "Instalando " + nombre + "…");
            Lanzar(archivo, argumentos);
        }

        // Lo que escribe el programa que falla queda en el registro.
        void Lanzar(string exe, string argumentos)
        {
            string salida;
            int r = Proceso.Ejecutar(exe, argumentos, 30 * 60000, out salida);
            if (r == 0) return;
            Escribir(Path.GetFileName(exe) + ": " + salida.Trim());
            throw new Exception(Path.GetFileName(exe) + (r == -2 ? " no se pudo arrancar" : r == -1 ? " tardó demasiado" : " terminó con el código " + r));
        }

        // Quita el programa, los accesos y la clave; la carpeta de datos se queda.
        void Desinstalador()
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Datos.ClaveDesinstalar))
            {
                k.SetValue("DisplayName", Datos.Nombre);
                k.SetValue("DisplayVersion", Datos.Version);
                k.SetValue("Publisher", Datos.Editor);
                k.SetValue("URLInfoAbout", Datos.Web);
                k.SetValue("InstallLocation", op.Carpeta);
                k.SetValue("DisplayIcon", Exe);
                k.SetValue("EstimatedSize", (int)(Archivos.Tamano(op.Carpeta) / 1024), RegistryValueKind.DWord);
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                k.SetValue("UninstallString", "cmd.exe /c rd /s /q \"" + op.Carpeta + "\" & del /q \"" + Acceso(Entorno.Escritorio) +
                           "\" \"" + Acceso(Entorno.MenuInicio) + "\" & reg delete \"HKCU\\" + Datos.ClaveDesinstalar + "\" /f");
            }
        }

        void Simular()
        {
            for (int i = 1; i <= 10; i++)
            {
                if (cancelado) throw new OperationCanceledException();
                Thread.Sleep(40);
                Progreso(i * 10, Pasos[actual].Titulo + "… (demostración)");
            }
        }

        // Apunta lo más alto de la ruta que aún no existe: es lo que esta instalación crea.
        void Apuntar(string ruta)
        {
            string alta = null;
            for (string r = Path.GetFullPath(ruta); r != null && !Directory.Exists(r) && !File.Exists(r); r = Path.GetDirectoryName(r))
                alta = r;
            if (alta != null) creados.Add(alta);
        }

        bool Fallar(Paso p, string detalle, string error)
        {
            Error = error;
            Poner(p, Estado.Error, detalle);
            for (int i = creados.Count - 1; i >= 0; i--)
            {
                try
                {
                    if (Directory.Exists(creados[i])) Directory.Delete(creados[i], true);
                    else if (File.Exists(creados[i])) File.Delete(creados[i]);
                }
                catch (Exception ex) { Escribir("No se pudo quitar " + creados[i] + ": " + ex.Message); }
            }
            Escribir(error + " Se ha quitado lo que creó esta instalación.");
            return false;
        }

        void Poner(Paso p, Estado e, string detalle)
        {
            p.Estado = e; p.Detalle = detalle;
            if (e != Estado.Haciendo) Escribir(p.Titulo + ": " + e + (detalle == null ? "" : " · " + detalle));
            var a = AlCambiar;
            if (a != null) a(p);
        }

        void Progreso(int parcial, string texto)
        {
            var a = AlProgreso;
            if (a != null) a(Math.Min(100, (actual * 100 + parcial) / Pasos.Count), texto);
        }

        // La demostración no escribe nada, tampoco el registro.
        void Escribir(string texto) { if (!op.Demo) Registro.Escribir(texto); }
    }
}
