/*
 * Resolves every per-user location from one switch. When LANROTOR_PRUEBA_RAIZ holds a non-empty
 * path, profile, desktop, start menu and programs become subfolders of it; otherwise the Windows
 * special folders are used. Data, settings and the log all build on Perfil, so they follow the
 * same switch, while Descargas always uses the system temp folder.
 */
using System;
using System.IO;

namespace LanroTor {
// Aquí se decide dónde cae cada cosa. El objetivo no es el ordenador: con
// LANROTOR_PRUEBA_RAIZ el instalador vive entero dentro de una carpeta, para
// probarlo sin tocar los perfiles reales.
internal static class Entorno {
    public static string RaizPrueba { get { return Environment.GetEnvironmentVariable("LANROTOR_PRUEBA_RAIZ"); } }
    /// <summary>
    /// An empty variable counts as unset.
    /// </summary>
    public static bool Prueba { get { return !string.IsNullOrEmpty(RaizPrueba); } }

    public static string Perfil {
        get { return Prueba ? Path.Combine(RaizPrueba, "perfil")
                            : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); }
    }

    public static string Escritorio {
        get { return Prueba ? Path.Combine(RaizPrueba, "escritorio")
                            : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }
    }

    public static string MenuInicio {
        get { return Prueba ? Path.Combine(RaizPrueba, "menu-inicio")
                            : Environment.GetFolderPath(Environment.SpecialFolder.Programs); }
    }

    public static string CarpetaPorDefecto {
        // Outside test mode: the Programs folder under local application data, plus the app's
        // folder name.
        get { return Path.Combine(Prueba ? Path.Combine(RaizPrueba, "programas")
                                         : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
                                  "DL Studio"); }
    }

    // Los documentos de Studio (proyectos, clientes, dataroom…) van aquí por
    // defecto. La app ESCRIBE dentro de esto, por eso no es Program Files.
    public static string DatosPorDefecto { get { return Path.Combine(Perfil, "DL Studio"); } }

    public static string ClaudeHome { get { return Path.Combine(Perfil, ".claude"); } }
    public static string StudioHome { get { return Path.Combine(Perfil, ".dl-studio"); } }
    public static string Descargas  { get { return Path.Combine(Path.GetTempPath(), "lanrotor-instalador"); } }

    // Simulación para probar la interfaz: "nuevo" o "completo".
    public static string Simulado { get { return Environment.GetEnvironmentVariable("LANROTOR_SIMULAR") ?? ""; } }

    /// <summary>
    /// Lanzador derives studio.log from this path by swapping the file name.
    /// </summary>
    public static string Log { get { return Path.Combine(StudioHome, "instalador.log"); } }
}
}
