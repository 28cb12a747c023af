/*
 * Fixed values for installing and running the app: name, version and publisher, the uninstall
 * registry key, prerequisite download sources with the sizes shown to the user, the local port and
 * optional Python packages.
 */
namespace LanroTor {
internal static class Datos {
    public const string Version      = "0.3.1";
    public const string Nombre       = "DL Studio";
    public const string Editor       = "Estudio Ejemplo";
    public const string Web          = "https://estudio.example/demo/";
    public const string ClaveDesinstalar = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LanroTor";

    public const string PythonUrl    = "https://www.python.org/ftp/python/3.12.10/python-3.12.10-amd64.exe";
    public const string PythonTam    = "26 MB";
    public const string GitUrl       = "https://github.com/git-for-windows/git/releases/download/v2.47.1.windows.1/Git-2.47.1-64-bit.exe";
    public const string GitTam       = "65 MB";
    public const string ClaudeScript = "irm https://claude.ai/install.ps1 | iex";
    public const string ClaudeTam    = "230 MB";

    /// <summary>
    /// Lanzador builds its address from this port and probes it.
    /// </summary>
    public const int Puerto = 4545;

     // Paquetes que el creador de documentos de Studio usa. Si fallan, no impiden instalar.
    public static readonly string[] LibsPython = { "python-docx", "python-pptx", "openpyxl", "pillow", "imageio-ffmpeg" };
}
}
