/*
 * Starts the bundled Node server on a fixed local port unless something already answers there. It
 * then shows the app in a WebView2 form, or in the system browser with a tray icon when WebView2
 * is missing, turned off by an environment variable, or fails to start. A named mutex allows one
 * launcher per session, and a named auto-reset event lets a second launch wake the first. Lanzador
 * keeps the server process and whether this launcher started it. Ventana polls the server through
 * ServidorListo, ServidorMuerto and Vigilar, and Main calls Salir last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Timer = System.Windows.Forms.Timer;

namespace LanroTor {
internal static class Lanzador {
    /// <summary>
    /// lePertenece is true only when Main started the server itself. Salir, Vigilar and
    /// ServidorMuerto all check it, so a server found already running is never killed, restarted or
    /// reported dead.
    /// </summary>
    static Process servidor; static bool lePertenece;
    /// <summary>
    /// Kept after the first start so Vigilar can relaunch the same command with the same
    /// environment.
    /// </summary>
    static NotifyIcon icono; static ProcessStartInfo psiServidor;
    /// <summary>
    /// Set by Ventana when WebView2 can't be used, so Main moves on to browser mode after the
    /// window closes instead of exiting.
    /// </summary>
    public static bool NoCerrar;
    static string Url { get { return "http://127.0.0.1:" + Datos.Puerto; } }
    /// <summary>
    /// Connects with a wait of at most 600 ms; a timeout, a refusal or any exception counts as not
    /// listening. Both timers call this on the UI thread, so each poll can block for up to that
    /// long.
    /// </summary>
    static bool Escuchando() {
        try {
            using (TcpClient t = new TcpClient()) {
                IAsyncResult r = t.BeginConnect("127.0.0.1", Datos.Puerto, null, null);
                return r.AsyncWaitHandle.WaitOne(600) && t.Connected;
            }
        } catch { return false; }
    }
    /// <summary>
    /// Lines without '=', or starting with it, are skipped. Keys and values are trimmed, and a
    /// later duplicate key overwrites an earlier one; 'datos = D:\Estudio' gives key datos, value
    /// D:\Estudio. A missing or unreadable file yields an empty dictionary.
    /// </summary>
    static Dictionary<string, string> Config(string dir) {
        var d = new Dictionary<string, string>();
        try {
            foreach (string l in File.ReadAllLines(Path.Combine(dir, "config.ini"))) {
                int i = l.IndexOf('=');
                if (i > 0) d[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim();
            }
        } catch {}
        return d;
    }

    /// <summary>
    /// Returns null when no WebView2 runtime is found or the query throws; Main treats null as a
    /// reason to use the browser.
    /// </summary>
    public static string VersionWebView2() {
        try { return CoreWebView2Environment.GetAvailableBrowserVersionString(null, null); }
        catch { return null; }
    }

    [STAThread]
    static int Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Un solo lanzador a la vez.
        bool primero;
        // The mutex is owned from creation and primero is false when another launcher already
        // holds the name. GC.KeepAlive at the end of Main keeps it alive for the whole run.
        Mutex unico = new Mutex(true, "LanroTor.Lanzador", out primero);
        // Auto-reset, so each Set from a second launch releases a single waiting thread.
        EventWaitHandle mostrar = new EventWaitHandle(false, EventResetMode.AutoReset, "LanroTor.Mostrar");
        if (!primero) { mostrar.Set(); return 0; }   // ya estaba abierto: lo trae al frente

        // Directory of the launcher executable; config.ini, runtime and app are all resolved from
        // it.
        string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        if (Escuchando()) {
            lePertenece = false;   // el acceso directo abre un programa ya en marcha
        } else {
            lePertenece = true;
            var cfg = Config(dir);
            string datos;
            // An absent or empty datos entry falls back to the per-user default data folder.
            if (!cfg.TryGetValue("datos", out datos) || datos.Length == 0) datos = Entorno.DatosPorDefecto;

            string runtime = Path.Combine(dir, "runtime", "node.exe");
            string servidorJs = Path.Combine(dir, "app", "studio", "servidor.mjs");
            // Both the runtime and the server script must exist before starting; otherwise the
            // launcher exits with code 1.
            if (!File.Exists(runtime) || !File.Exists(servidorJs)) {
                MessageBox.Show("Faltan archivos de DL Studio. Vuelve a ejecutar el instalador.",
                    "DL Studio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }

            // The script path is quoted so an install folder with spaces stays one argument. The
            // server runs without a console window from the app folder.
            psiServidor = new ProcessStartInfo(runtime, "\"" + servidorJs + "\"") {
                UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = Path.Combine(dir, "app")
            };
            // Each data area is handed to the server as a subfolder of the chosen data root.
            psiServidor.EnvironmentVariables["STUDIO_PROYECTOS"] = Path.Combine(datos, "proyectos");
            psiServidor.EnvironmentVariables["STUDIO_CLIENTES"] = Path.Combine(datos, "clientes");
            psiServidor.EnvironmentVariables["STUDIO_DATAROOM"] = Path.Combine(datos, "dataroom");
            psiServidor.EnvironmentVariables["STUDIO_EMPRESA"] = Path.Combine(datos, "empresa");
            psiServidor.EnvironmentVariables["STUDIO_REGISTRO"] = Path.Combine(datos, "registro");
            psiServidor.EnvironmentVariables["STUDIO_SIN_ABRIR"] = "1";
            // PATH is replaced, not extended: the server sees only the folders from
            // Requisitos.Rutas plus the profile's .local\bin.
            psiServidor.EnvironmentVariables["PATH"] =
                string.Join(";", Requisitos.Rutas().ToArray()) + ";" +
                Path.Combine(Entorno.Perfil, ".local", "bin");

            // If the start fails, a message is shown and the launcher exits with 1 before any
            // window or tray icon exists.
            try { servidor = Process.Start(psiServidor); }
            catch (Exception ex) {
                MessageBox.Show("No se pudo arrancar Studio: " + ex.Message,
                    "DL Studio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        Icon ic = null;
        // On failure ic stays null, and the tray icons and the form fall back to the default
        // application icon.
        try { ic = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch {}

        bool usarVentana = VersionWebView2() != null
                           && Environment.GetEnvironmentVariable("LANROTOR_SIN_VENTANA") != "1";
        if (usarVentana) {
            Ventana v = new Ventana(ic, mostrar);
            // Blocks until the form closes. If it closed through Navegador, NoCerrar is set and
            // browser mode takes over with the same icon and event.
            Application.Run(v);
            if (NoCerrar) ModoNavegador(ic, mostrar);
        } else {
            ModoNavegador(ic, mostrar);
        }

        // Runs after either mode ends.
        Salir();
        GC.KeepAlive(unico);
        return 0;
    }

    // Respaldo por si WebView2 no está disponible: abre el navegador y vive en la bandeja.
    static void ModoNavegador(Icon ic, EventWaitHandle mostrar) {
        // Salir ends this message loop, which returns control to Main for cleanup.
        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir DL Studio", null, delegate { AbrirNavegador(); });
        menu.Items.Add("Salir", null, delegate { Application.ExitThread(); });
        icono = new NotifyIcon {
            Icon = ic ?? SystemIcons.Application,
            Text = "DL Studio",
            Visible = true,
            ContextMenuStrip = menu
        };
        icono.DoubleClick += delegate { AbrirNavegador(); };

        // Polls every 400 ms, so 75 failed polls is about 30 seconds plus up to 600 ms per probe.
        var espera = new Timer { Interval = 400 };
        int intentos = 0;
        espera.Tick += delegate {
            intentos++;
            if (Escuchando()) {
                espera.Stop();
                AbrirNavegador();
                icono.ShowBalloonTip(3000, "DL Studio está en marcha",
                    "Ciérralo desde el icono junto al reloj.", ToolTipIcon.Info);
            } else if (servidor != null) {
                if (servidor.HasExited || intentos > 75) {
                    espera.Stop();
                    // Points to studio.log in the same folder as the installer log by swapping the
                    // file name.
                    MessageBox.Show("Studio no llegó a arrancar. El detalle está en " +
                        Entorno.Log.Replace("instalador.log", "studio.log"),
                        "DL Studio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Application.ExitThread();
                }
            }
        };
        espera.Start();

        // A background thread, so it never keeps the process alive. Each Set from another launch
        // opens the current address again.
        var trae = new Thread(delegate () {
            while (mostrar.WaitOne()) AbrirNavegador();
        });
        trae.IsBackground = true;
        trae.Start();

        // A loop with no form; it ends only through Application.ExitThread from the menu or from
        // the failure path above.
        Application.Run();
    }

    /// <summary>
    /// Direccion is read again on every call, so each open uses the latest saved session URL.
    /// </summary>
    static void AbrirNavegador() {
        try {
            Process.Start(new ProcessStartInfo(Direccion) { UseShellExecute = true });
        } catch {}
    }

    /// <summary>
    /// Kills the server, then waits up to 3 s so it is gone before the launcher exits; errors are
    /// swallowed and the tray icon is still removed.
    /// </summary>
    public static void Salir() {
        try {
            if (lePertenece && servidor != null && !servidor.HasExited) {
                servidor.Kill();
                servidor.WaitForExit(3000);
            }
        } catch {}
        if (icono != null) { icono.Visible = false; icono.Dispose(); icono = null; }
    }

    // El servidor se reabre si se cae.
    public static void Vigilar() {
        // Ventana calls this every tenth tick after loading, about every 4 s, so an owned server
        // that crashed is back within seconds.
        if (lePertenece && servidor != null && servidor.HasExited && psiServidor != null) {
            try { servidor = Process.Start(psiServidor); } catch {}
        }
    }

    public static bool ServidorListo() { return Escuchando(); }
    public static bool ServidorMuerto { get { return lePertenece && servidor != null && servidor.HasExited; } }

    // `entrar.url` lleva la sesión (`/?entrar=<token>`); no se cachea porque cada arranque cambia.
    public static string Direccion {
        get {
            try {
                // The port in the pattern may be any 2 to 5 digits, not only Puerto. Uppercase
                // hex, extra text or a missing file fall back to the bare Url.
                string guardada = File.ReadAllText(Path.Combine(Entorno.StudioHome, "entrar.url")).Trim();
                // Solo si es exactamente la dirección de este ordenador con una sesión plausible;
                // cualquier otra cosa no se confía y se abre la invitación simple.
                if (System.Text.RegularExpressions.Regex.IsMatch(guardada,
                    @"^http://127\.0\.0\.1:\d{2,5}/\?entrar=[0-9a-f]{32,64}$")) return guardada;
            } catch {}
            return Url;
        }
    }
}

// Ventana propia: Studio se ve como programa de escritorio, sin pestañas ni barra de direcciones.
// Los enlaces que quieran abrir fuera se llevan al navegador del sistema.
internal class Ventana : Form {
    WebView2 web;
    Label espera;
    Timer reloj;
    /// <summary>
    /// Counts every tick of reloj, including those after loading, so intentos % 10 spaces out the
    /// Vigilar checks.
    /// </summary>
    int intentos;
    /// <summary>
    /// Set once, when the server first answers; the timer then switches from waiting to watching.
    /// </summary>
    bool cargado;
    /// <summary>
    /// Separate tray icon used only for notice balloons; the FormClosed handler disposes it.
    /// </summary>
    NotifyIcon avisoIcono;
    /// <summary>
    /// Only the latest notice's project is kept, so clicking an older balloon goes to the newer
    /// project.
    /// </summary>
    string avisoProyecto;

    /// <summary>
    /// The layout must match the Win32 structure, because it is passed by reference to
    /// FlashWindowEx.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct FLASHWINFO {
        public uint cbSize; public IntPtr hwnd; public uint dwFlags; public uint uCount; public uint dwTimeout;
    }
    [DllImport("user32.dll")] static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

    /// <summary>
    /// Flashing with the maximum count and zero timeout lasts until the window reaches the
    /// foreground. Passing no flags stops it, which the Activated handler does.
    /// </summary>
    void Parpadear(bool encender) {
        try {
            FLASHWINFO f = new FLASHWINFO {
                cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)),
                hwnd = Handle,
                dwFlags = encender ? (0x0003u | 0x0004u | 0x0008u) : 0u,   // ALL|TIMER|TIMERNOFG
                uCount = uint.MaxValue, dwTimeout = 0u
            };
            FlashWindowEx(ref f);
        } catch {}
    }

    /// <summary>
    /// Line breaks become spaces and null becomes empty, then the text is cut to n characters, the
    /// last being an ellipsis: with n=60, a 100-character title becomes 59 characters plus '…'.
    /// </summary>
    static string Corto(string t, int n) {
        t = (t ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        return t.Length <= n ? t : t.Substring(0, n - 1) + "…";
    }

    void Aviso(string s) {
        if (string.IsNullOrEmpty(s) || !s.StartsWith("aviso|")) return;
        // Splitting into at most 4 parts keeps any further '|' inside the text:
        // 'aviso|obra-1|Plazo|Mañana|18h' gives the text 'Mañana|18h'.
        var p = s.Split(new char[] { '|' }, 4);
        if (p.Length < 4) return;
        string proyecto = p[1];
        // The project must be 1 to 81 lowercase letters, digits or hyphens, not starting with a
        // hyphen, because IrAlProyecto places it inside a script string.
        if (!System.Text.RegularExpressions.Regex.IsMatch(proyecto, @"^[a-z0-9][a-z0-9-]{0,80}$")) return;
        // Si la ventana ya está en el frente, no avisamos: el aviso es para cuando trabajas aparcado.
        if (ActiveForm == this && WindowState != FormWindowState.Minimized) return;
        avisoProyecto = proyecto;
        Parpadear(true);
        try {
            avisoIcono.BalloonTipTitle = Corto(p[2], 60);
            avisoIcono.BalloonTipText = Corto(p[3], 200);
            avisoIcono.BalloonTipIcon = ToolTipIcon.Warning;
            avisoIcono.ShowBalloonTip(10000);
        } catch {}
    }

    /// <summary>
    /// Does nothing beyond raising the window until a notice has arrived and WebView2 is ready; the
    /// script checks that the page defines dlAvisosIr before calling it.
    /// </summary>
    void IrAlProyecto() {
        Traer();
        try {
            if (avisoProyecto != null && web != null && web.CoreWebView2 != null)
                web.CoreWebView2.ExecuteScriptAsync(
                    "window.dlAvisosIr&&window.dlAvisosIr('" + avisoProyecto + "')");
        } catch {}
    }

    /// <summary>
    /// Setting Source in the timer is what starts WebView2 initialization, so the handlers attached
    /// here are ready before the first page loads.
    /// </summary>
    public Ventana(Icon icono, EventWaitHandle mostrar) {
        avisoIcono = new NotifyIcon {
            Icon = icono ?? SystemIcons.Application, Text = "DL Studio", Visible = true
        };
        avisoIcono.BalloonTipClicked += (s, e) => IrAlProyecto();
        Activated += (s, e) => Parpadear(false);
        FormClosed += (s, e) => { try { avisoIcono.Visible = false; avisoIcono.Dispose(); } catch {} };
        Text = "DL Studio";
        if (icono != null) Icon = icono;
        BackColor = Color.FromArgb(5, 10, 12);
        StartPosition = FormStartPosition.CenterScreen;
        var area = Screen.PrimaryScreen.WorkingArea;
        // Up to 1440x900, leaving 80 and 100 pixels of margin on smaller screens: a 1366x728
        // working area gives 1286x628.
        ClientSize = new Size(Math.Min(1440, area.Width - 80), Math.Min(900, area.Height - 100));
        MinimumSize = new Size(900, 600);

        espera = new Label {
            Text = "Iniciando DL Studio…", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(155, 176, 168), Font = new Font("Segoe UI", 14F),
            BackColor = BackColor
        };

        web = new WebView2 {
            Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(5, 10, 12)
        };
        // Datos de WebView2 en el perfil del usuario, no al lado del programa.
        web.CreationProperties = new CoreWebView2CreationProperties {
            UserDataFolder = Path.Combine(Entorno.StudioHome, "ventana")
        };
        Controls.Add(web);
        Controls.Add(espera);
        // The label covers the blank view until the first navigation completes.
        espera.BringToFront();

        web.CoreWebView2InitializationCompleted += delegate (object s, CoreWebView2InitializationCompletedEventArgs e) {
            // If WebView2 can't start, the form closes and Main switches to the browser.
            if (!e.IsSuccess) { Navegador(); return; }
            CoreWebView2 wv = web.CoreWebView2;
            wv.Settings.AreDevToolsEnabled = false;
            wv.Settings.IsStatusBarEnabled = false;
            wv.Settings.IsZoomControlEnabled = true;
            // Pop-ups never open a second view; their address goes to Externo.
            wv.NewWindowRequested += delegate (object a, CoreWebView2NewWindowRequestedEventArgs n) {
                n.Handled = true;
                Externo(n.Uri);
            };
            // Todo lo que no sea el propio Studio se abre fuera.
            wv.NavigationStarting += delegate (object a, CoreWebView2NavigationStartingEventArgs n) {
                Uri dest;
                if (Uri.TryCreate(n.Uri, UriKind.Absolute, out dest)
                    && dest.Host != "127.0.0.1" && dest.Scheme != "about" && dest.Scheme != "data") {
                    n.Cancel = true;
                    Externo(n.Uri);
                }
            };
            wv.DocumentTitleChanged += delegate { Text = "DL Studio"; };
            // A non-string message makes TryGetWebMessageAsString throw, leaving msg null, which
            // Aviso ignores.
            wv.WebMessageReceived += delegate (object a, CoreWebView2WebMessageReceivedEventArgs m) {
                string msg = null;
                try { msg = m.TryGetWebMessageAsString(); } catch {}
                Aviso(msg);
            };
            // Si la vista se cae, recarga en vez de dejar una ventana muerta.
            wv.ProcessFailed += delegate { try { web.Reload(); } catch {} };
        };

        reloj = new Timer { Interval = 400 };
        // Waits every 400 ms for the server. After it answers, the same timer checks every tenth
        // tick whether an owned server died.
        reloj.Tick += delegate (object s, EventArgs e) {
            intentos++;
            if (!cargado) {
                if (Lanzador.ServidorListo()) {
                    cargado = true;
                    try {
                        web.Source = new Uri(Lanzador.Direccion);
                        // Hides the waiting label on the first completed navigation; later
                        // navigations find it already hidden.
                        web.NavigationCompleted += delegate { espera.Visible = false; };
                    } catch { Navegador(); }
                } else if (Lanzador.ServidorMuerto || intentos > 75) {
                    reloj.Stop();
                    MessageBox.Show(this, "Studio no llegó a arrancar. El detalle está en " +
                        Entorno.Log.Replace("instalador.log", "studio.log"),
                        "DL Studio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Closing without NoCerrar ends Main's window mode, so the launcher exits and
                    // Salir stops any server it owns.
                    Close();
                }
            } else if (intentos % 10 == 0) {
                Lanzador.Vigilar();
            }
        };
        reloj.Start();

        // Si abren el acceso directo con la ventana ya aparcada, la traemos al frente.
        var trae = new Thread(delegate () {
            while (mostrar.WaitOne()) {
                // Marshals onto the UI thread; once the form's handle is gone BeginInvoke throws
                // and the loop ends, handing the signal on to browser mode's thread.
                try { BeginInvoke((Action)Traer); } catch { mostrar.Set(); break; }
            }
        });
        trae.IsBackground = true;
        trae.Start();
    }

    void Traer() {
        // Activation alone leaves a minimized window minimized, so it is restored first.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    static void Externo(string url) {
        try {
            // Solo web y correo: nada ejecutable.
            Uri u;
            // Unparseable addresses and other schemes are dropped silently; the shell receives the
            // normalised AbsoluteUri.
            if (Uri.TryCreate(url, UriKind.Absolute, out u)
                && (u.Scheme == "http" || u.Scheme == "https" || u.Scheme == "mailto"))
                Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
        } catch {}
    }

    void Navegador() {
        // Stops the timer first, so no tick runs while the form is closing.
        reloj.Stop();
        Lanzador.NoCerrar = true;   // sin ventana WebView2: se sigue con el navegador
        Close();
    }
}
}
