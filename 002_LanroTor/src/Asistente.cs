/*
 * Runs a six-page Windows Forms setup wizard: a fixed sidebar on the left, one panel per page on
 * the right, and Back, Next and Cancel buttons whose labels and visibility Ir resets on every page
 * change. Tool detection and the install itself run on background threads. Every result they
 * produce is handed back through BeginInvoke, so py, git, claude, inst and the on-screen controls
 * are only written on the UI thread. Detection must finish before the requirements page lets Next
 * through, and Instalar reads the checkboxes and detected tools only after ValidarOpciones has
 * stored the two folders. Command-line switches can instead run the install with no interaction,
 * or step through every page saving a PNG of each.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace LanroTor
{
    /// <summary>El asistente de instalación: 6 pantallas, barra lateral con la marca,
    /// detección de lo que ya tiene el equipo y barra de progreso en vivo.</summary>
    class Asistente : Form
    {
        /// <summary>
        /// Lat is the sidebar width; each page panel starts at x = Lat and is Ancho - Lat = 610
        /// pixels wide and 516 high, which leaves the bottom 84 pixels of the 600-pixel client area
        /// for the button row at y = 536.
        /// </summary>
        const int Ancho = 860, Alto = 600, Lat = 250;
        /// <summary>
        /// One title per page index 0–5; the sidebar shows them and Ir clamps page numbers to this
        /// same range.
        /// </summary>
        readonly string[] titulos = { "Bienvenida", "Licencia", "Requisitos", "Opciones", "Instalación", "Listo" };

        /// <summary>
        /// Loaded from embedded resources; any of them may be null when a resource is missing or
        /// unreadable.
        /// </summary>
        Image ceo, equipo, logo;
        BarraLateral lateral;
        /// <summary>
        /// Indexed by page number; Ir shows exactly one of them at a time.
        /// </summary>
        Panel[] paginas = new Panel[6];
        int pagina;
        BotonDL atras, siguiente, cancelar;
        /// <summary>
        /// Shared options object: filled by the switches, the folder fields and the checkboxes,
        /// then handed whole to Instalacion.
        /// </summary>
        Opciones op = new Opciones();

        /// <summary>
        /// Detection results; null until Detectar, Silencioso or Capturas fills them, while
        /// MostrarRequisitos, Instalar and PrepararFinal dereference them.
        /// </summary>
        Requisito py, git, claude;
        /// <summary>
        /// Set once detection has finished; Ir uses it to decide whether the requirements page can
        /// move on or still has to start Detectar.
        /// </summary>
        bool detectado;
        /// <summary>
        /// The Install checkboxes currently on the requirements page, rebuilt each time
        /// MostrarRequisitos runs.
        /// </summary>
        List<CasillaDL> casReq = new List<CasillaDL>();
        Label lblReqEstado;
        TextBox txtCarpeta, txtDatos;
        CasillaDL casEsc, casInicio, casAcepto, casRegistro;
        BarraDL barra;
        Label lblProgreso, lblPorcentaje;
        Panel listaPasos;
        Instalacion inst;
        Thread hilo;
        /// <summary>
        /// instalando is true while the worker thread runs, and terminado becomes true when it
        /// reports back; FormClosing refuses to close while the first is set and the second is not.
        /// </summary>
        bool instalando, terminado;
        BotonDL btnSesion;
        CasillaDL casAbrir;
        Label lblFinalTitulo, lblFinalTexto, lblAvisos, lblSesion;
        string carpetaCapturas;  // si se pasa, saca capturas de cada pantalla y se cierra
        /// <summary>
        /// Set by /SILENCIOSO; Shown then runs Silencioso instead of waiting for the user.
        /// </summary>
        bool silencioso;
        // -------------------------------------------------------------------
        public Asistente(string[] args)
        {
            // Switches are matched case-insensitively, and any other argument is ignored.
            foreach (string a in args)
            {
                if (a.StartsWith("/CAPTURAS=", StringComparison.OrdinalIgnoreCase))
                    carpetaCapturas = a.Substring(10).Trim('"');
                if (a.Equals("/SILENCIOSO", StringComparison.OrdinalIgnoreCase)) silencioso = true;
                if (a.Equals("/DEMO", StringComparison.OrdinalIgnoreCase)) op.Demo = true;
            }
            // Screenshot mode always implies demo mode, whatever other switches were given.
            if (carpetaCapturas != null) op.Demo = true;
            ceo = Cargar("ceo.png"); equipo = Cargar("equipo.png"); logo = Cargar("logo.png");
            Text = "Instalación de DORLABEX Studio";
            ClientSize = new Size(Ancho, Alto);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Tema.Fondo; ForeColor = Tema.Texto;
            Font = Tema.Fuente(10);
            DoubleBuffered = true;
            // A missing or unreadable icon resource leaves the default form icon, because the
            // exception is swallowed.
            try { using (var s = Archivos.Recurso("lanrotor.ico")) if (s != null) Icon = new Icon(s); } catch { }

            lateral = new BarraLateral(logo) { Left = 0, Top = 0, Width = Lat, Height = Alto, Pasos = titulos };
            Controls.Add(lateral);

            // pie de botones
            atras = Boton("Atrás", false);
            siguiente = Boton("Siguiente", true);
            cancelar = Boton("Cancelar", false);
            atras.Left = 594; siguiente.Left = 714; cancelar.Left = 286;
            // All three buttons share one row at y = 536, below the 516-pixel-high pages.
            foreach (BotonDL b in new[] { atras, siguiente, cancelar }) { b.Top = 536; Controls.Add(b); }
            atras.Click += (s, e) => Ir(pagina - 1);
            siguiente.Click += (s, e) => Siguiente();
            cancelar.Click += (s, e) => Cancelar();

            // Every page is built up front, so casAcepto, lblReqEstado, txtCarpeta and the other
            // fields exist before Ir(0) and the button handlers touch them.
            paginas[0] = Bienvenida();
            paginas[1] = Licencia_();
            paginas[2] = Requisitos_();
            paginas[3] = Opciones_();
            paginas[4] = Instalando_();
            paginas[5] = Final_();
            foreach (Panel p in paginas)
            {
                p.Left = Lat; p.Top = 0; p.Width = Ancho - Lat; p.Height = 516;
                p.BackColor = Tema.Fondo;
                Controls.Add(p);
                p.Visible = false;
            }
            // Must come after all pages exist, because Ir sets Visible on every entry of paginas.
            Ir(0);

            // While the install runs, ConfirmarCancelar always returns false, so a close attempt
            // is always refused; once terminado is set the window closes normally.
            FormClosing += (s, e) => { if (instalando && !terminado) e.Cancel = !ConfirmarCancelar(); };
            // Con /CAPTURAS saca las capturas de cada pantalla; con /SILENCIOSO instala sin
            // preguntar y se cierra.
            Shown += (s, e) =>
            {
                if (carpetaCapturas != null)
                {
                    // The 300 ms one-shot timer lets the form finish its first paint before the
                    // screenshots start, and it stops itself on the first tick so Capturas runs
                    // once.
                    var t = new System.Windows.Forms.Timer { Interval = 300 };
                    t.Tick += (a, b) => { t.Stop(); Capturas(); };
                    t.Start();
                }
                else if (silencioso)
                {
                    // Same delayed one-shot start for the unattended run, which then blocks the UI
                    // thread inside Silencioso until the install returns.
                    var t = new System.Windows.Forms.Timer { Interval = 300 };
                    t.Tick += (a, b) => { t.Stop(); Silencioso(); };
                    t.Start();
                }
            };
        }

        /// <summary>
        /// Returns null on a missing resource or any read or decode failure. The bytes are copied
        /// into a separate MemoryStream that stays open, because an image built by Image.FromStream
        /// needs its stream for as long as the image lives, while the resource stream is disposed
        /// at the end of the using.
        /// </summary>
        Image Cargar(string n)
        {
            try { using (var s = Archivos.Recurso(n)) if (s != null) return Image.FromStream(new MemoryStream(ReadAll(s))); }
            catch { }
            return null;
        }

        /// <summary>
        /// Copies the child list so callers can remove and dispose controls while looping; removing
        /// items from Controls while enumerating it directly would disturb the enumeration.
        /// </summary>
        static List<Control> Hijos(Control c)
        {
            var l = new List<Control>();
            foreach (Control x in c.Controls) l.Add(x);
            return l;
        }

        static byte[] ReadAll(Stream s)
        {
            var m = new MemoryStream(); s.CopyTo(m); return m.ToArray();
        }

        BotonDL Boton(string t, bool primario)
        {
            return new BotonDL { Text = t, Primario = primario, Width = 110, Height = 38 };
        }

        /// <summary>
        /// Builds a transparent, absolutely placed label; pt is the point size, and x, y, ancho and
        /// alto are pixels inside the parent.
        /// </summary>
        static Label Etiqueta(string texto, float pt, FontStyle e, Color c, int x, int y, int ancho, int alto)
        {
            return new Label
            {
                Text = texto, Font = Tema.Fuente(pt, e), ForeColor = c,
                BackColor = Color.Transparent, Left = x, Top = y, Width = ancho, Height = alto,
                AutoEllipsis = false,
            };
        }

        /// <summary>
        /// Adds the 20-point title and the subtitle to a page, and returns the subtitle label so
        /// the page can change it later, as the requirements page does through lblReqEstado.
        /// </summary>
        static Label Cabecera(Panel p, string titulo, string sub)
        {
            p.Controls.Add(new Label
            {
                Text = titulo, Font = Tema.Fuente(20, FontStyle.Bold), ForeColor = Tema.Texto,
                BackColor = Color.Transparent, Left = 36, Top = 28, Width = p.Width - 72, Height = 40,
            });
            var l = Etiqueta(sub, 10.5f, FontStyle.Regular, Tema.Suave, 38, 72, p.Width - 76, 44);
            p.Controls.Add(l);
            return l;
        }
        // -------------------------------------------------------------------
        Panel Bienvenida()
        {
            var p = new Panel { Width = Ancho - Lat, Height = 516 };
            p.Controls.Add(Etiqueta("Te damos la bienvenida", 10, FontStyle.Bold, Tema.Verde, 38, 34, 400, 22));
            p.Controls.Add(Etiqueta("Instalar DORLABEX Studio", 26, FontStyle.Bold, Tema.Texto, 36, 56, 560, 52));
            p.Controls.Add(Etiqueta("Este asistente instala DORLABEX Studio y todo lo que necesita para funcionar en tu PC. Son unos pocos clics y no hace falta ser administrador.",
                                    11, FontStyle.Regular, Tema.Suave, 38, 120, 540, 62));
            // Feature lines start at y = 206 and sit 36 pixels apart, so the four lines land at
            // 206, 242, 278 and 314.
            int y = 206;
            foreach (string h in new[]
                     {
                         "Tu equipo de 35 agentes de IA, listo para trabajar",
                         "Python, Git y Claude Code: se instalan solo si te faltan",
                         "Tus proyectos y clientes quedan en una carpeta tuya",
                         "Se desinstala cuando quieras, sin dejar rastro",
                     })
            {
                // An empty label used only as a canvas; its Paint handler draws an 8-pixel dot
                // centred in the 14-pixel square.
                var punto = new Label { Text = "", Left = 38, Top = y + 4, Width = 14, Height = 14, BackColor = Color.Transparent };
                punto.Paint += (s, e) =>
                {
                    Tema.Calidad(e.Graphics);
                    using (var b = new SolidBrush(Tema.Verde)) e.Graphics.FillEllipse(b, 3, 3, 8, 8);
                };
                p.Controls.Add(punto);
                p.Controls.Add(Etiqueta(h, 11, FontStyle.Regular, Tema.Texto, 64, y, 520, 26));
                y += 36;
            }
            // Placed 40 pixels above the bottom of the 516-pixel page, at y = 476.
            p.Controls.Add(Etiqueta("Versión " + Datos.Version + "  ·  Brightfield", 9, FontStyle.Regular, Tema.Tenue, 38, p.Height - 40, 400, 20));
            return p;
        }

        // -------------------------------------------------------------------
        Panel Requisitos_()
        {
            // Only the header is built here. MostrarRequisitos adds the rows once detection has
            // results, and the subtitle is kept in lblReqEstado so it can be rewritten then.
            var p = new Panel { Width = Ancho - Lat, Height = 516 };
            lblReqEstado = Cabecera(p, "Lo que necesita tu PC", "Comprobando qué tienes ya instalado…");
            return p;
        }

        /// <summary>
        /// Rebuilds the requirements page from py, git and claude, so it must run on the UI thread
        /// after all three are set. Earlier rows and the note carry the "req" tag and are removed
        /// and disposed first, so calling it again does not stack duplicates.
        /// </summary>
        void MostrarRequisitos()
        {
            var p = paginas[2];
            foreach (var cas in casReq) p.Controls.Remove(cas);
            casReq.Clear();
            foreach (Control c in Hijos(p)) if (c.Tag as string == "req") { p.Controls.Remove(c); c.Dispose(); }
            // The subtitle and the closing note both depend on whether any of the three tools is
            // missing.
            bool falta = py.Falta || git.Falta || claude.Falta;
            lblReqEstado.Text = falta
                ? "Esto es lo que vamos a instalar por ti. Lo que ya tienes se deja como está."
                : "Tu PC ya tiene todo lo necesario. No hay que instalar nada más.";
            // Rows are 74 pixels high and placed every 86 pixels from y = 128, giving rows at 128,
            // 214 and 300 and the note at 386 + 6 = 392.
            int y = 128;
            foreach (Requisito r in new[] { py, git, claude })
            {
                var fila = new Panel { Left = 36, Top = y, Width = p.Width - 72, Height = 74, BackColor = Tema.Tarjeta, Tag = "req" };
                // Each row's paint handler and checkbox capture that row's own requirement.
                bool presente = !r.Falta;
                // Each row paints its own rounded border and status mark: a green check when the
                // tool is present, an amber exclamation mark when it is missing.
                fila.Paint += (s, e) =>
                {
                    Tema.Calidad(e.Graphics);
                    var ctrl = (Control)s;
                    using (var b = new Pen(Tema.Linea))
                    using (var p2 = Tema.Redondo(new Rectangle(0, 0, ctrl.Width - 1, ctrl.Height - 1), 12))
                        e.Graphics.DrawPath(b, p2);
                    // un círculo con check o con exclamación, dibujado aquí mismo
                    Color c = presente ? Tema.Verde : Tema.Ambar;
                    var box = new Rectangle(18, 24, 26, 26);
                    using (var b = new SolidBrush(Color.FromArgb(46, c))) e.Graphics.FillEllipse(b, box);
                    using (var pl = new Pen(c, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    {
                        if (presente)
                            e.Graphics.DrawLines(pl, new[] { new Point(box.X + 7, box.Y + 13), new Point(box.X + 11, box.Y + 17), new Point(box.X + 19, box.Y + 8) });
                        else
                        {
                            e.Graphics.DrawLine(pl, box.X + 13, box.Y + 7, box.X + 13, box.Y + 14);
                            using (var b = new SolidBrush(c)) e.Graphics.FillEllipse(b, box.X + 11.5f, box.Y + 17.5f, 3, 3);
                        }
                    }
                };
                fila.Controls.Add(Etiqueta(r.Nombre, 11.5f, FontStyle.Bold, Tema.Texto, 62, 12, 340, 24));
                // The download size is added only for a missing tool, and the text turns amber in
                // that case.
                fila.Controls.Add(Etiqueta(r.Detalle + (r.Falta ? "  ·  descarga de " + r.Tam : ""),
                                           9.5f, FontStyle.Regular, presente ? Tema.Suave : Tema.Ambar,
                                           62, 38, fila.Width - 200, 22));
                // Only missing tools get a pre-ticked checkbox; changing it writes to that
                // Requisito's Instalar flag, which Instalar later copies into op. Present tools
                // just show a label.
                if (r.Falta)
                {
                    var cas = new CasillaDL { Text = "Instalar", Checked = true, Left = fila.Width - 112, Top = 23, Width = 100,
                                              BackColor = Tema.Tarjeta };
                    cas.CheckedChanged += (s, e) => r.Instalar = cas.Checked;
                    fila.Controls.Add(cas);
                    casReq.Add(cas);
                }
                else
                {
                    fila.Controls.Add(Etiqueta("Listo", 10, FontStyle.Bold, Tema.Verde, fila.Width - 80, 24, 70, 24));
                }
                p.Controls.Add(fila);
                y += 86;
            }
            var nota = Etiqueta(falta
                ? "Los instaladores se bajan de las webs oficiales (python.org, github.com, claude.ai) y solo se ejecutan si su firma digital es válida."
                : "Claude Code necesita una cuenta de Claude con suscripción: la conectarás al terminar.",
                9.5f, FontStyle.Regular, Tema.Tenue, 38, y + 6, p.Width - 76, 44);
            // Tagged like the rows so that the next rebuild removes it too.
            nota.Tag = "req";
            p.Controls.Add(nota);
        }

        // -------------------------------------------------------------------
        Panel Opciones_()
        {
            var p = new Panel { Width = Ancho - Lat, Height = 516 };
            Cabecera(p, "Dónde instalarlo", "Elige las carpetas y cómo quieres abrirlo. Puedes dejarlo todo como está.");
            p.Controls.Add(Etiqueta("Carpeta del programa", 10, FontStyle.Bold, Tema.Texto, 38, 128, 400, 22));
            // Both fields start from op.Carpeta and op.Datos; their text is read back only by
            // ValidarOpciones when Install is pressed.
            txtCarpeta = Campo(p, 154, op.Carpeta);
            p.Controls.Add(Etiqueta("Carpeta de tus proyectos y clientes", 10, FontStyle.Bold, Tema.Texto, 38, 214, 400, 22));
            txtDatos = Campo(p, 240, op.Datos);
            p.Controls.Add(Etiqueta("Desinstalar el programa no borra esta carpeta.", 9.5f, FontStyle.Regular, Tema.Tenue, 38, 280, 480, 20));

            casEsc = new CasillaDL { Text = "Crear un acceso directo en el Escritorio", Checked = true, Left = 38, Top = 316, Width = 480 };
            p.Controls.Add(casEsc);
            casInicio = new CasillaDL { Text = "Añadir DORLABEX Studio al menú Inicio", Checked = true, Left = 38, Top = 348, Width = 480 };
            p.Controls.Add(casInicio);
            // The anonymous-usage option is the only one left unticked by default.
            casRegistro = new CasillaDL { Text = "Guardar en mi PC un registro anónimo de uso (opcional)", Checked = false, Left = 38, Top = 380, Width = p.Width - 76 };
            p.Controls.Add(casRegistro);
            p.Controls.Add(Etiqueta("Necesita unos 180 MB de espacio, más lo que ocupen los programas que falten.",
                                    9.5f, FontStyle.Regular, Tema.Tenue, 38, p.Height - 40, 560, 20));
            return p;
        }

        /// <summary>
        /// Builds a bordered text field plus a Browse button on p at height y and returns the
        /// TextBox. On the 610-pixel page the box is 610 - 76 - 112 = 422 wide from x = 38, and the
        /// button runs from 38 + 422 + 8 = 468 to 568.
        /// </summary>
        TextBox Campo(Panel p, int y, string valor)
        {
            var caja = new Panel { Left = 38, Top = y, Width = p.Width - 76 - 112, Height = 34, BackColor = Tema.Tarjeta };
            caja.Paint += (s, e) =>
            {
                Tema.Calidad(e.Graphics);
                using (var b = new Pen(Tema.Linea))
                using (var path = Tema.Redondo(new Rectangle(0, 0, caja.Width - 1, caja.Height - 1), 8))
                    e.Graphics.DrawPath(b, path);
            };
            var t = new TextBox
            {
                Text = valor, BorderStyle = BorderStyle.None,
                BackColor = Tema.Tarjeta, ForeColor = Tema.Texto,
                Font = Tema.Fuente(10), Left = 12, Top = 8, Width = caja.Width - 24,
            };
            caja.Controls.Add(t);
            p.Controls.Add(caja);
            var b2 = new BotonDL { Text = "Examinar…", Left = caja.Right + 8, Top = y - 1, Width = 100, Height = 36 };
            p.Controls.Add(b2);
            b2.Click += (s, e) =>
            {
                // The dialog opens at the current text, and the field changes only when the user
                // confirms with OK.
                using (var d = new FolderBrowserDialog { SelectedPath = t.Text, Description = "Elige la carpeta" })
                    if (d.ShowDialog(this) == DialogResult.OK) t.Text = d.SelectedPath;
            };
            return t;
        }

        // -------------------------------------------------------------------
        Panel Instalando_()
        {
            var p = new Panel { Width = Ancho - Lat, Height = 516 };
            Cabecera(p, "Instalando DORLABEX Studio", "Esto puede tardar unos minutos. Puedes seguir con otras cosas: te avisamos al terminar.");

            // listaPasos is 250 high and each step row takes 31 pixels, so eight rows fit
            // completely; a ninth would start at y = 248 and be cut off.
            listaPasos = new Panel { Left = 36, Top = 128, Width = p.Width - 72, Height = 250, BackColor = Tema.Fondo };
            p.Controls.Add(listaPasos);

            // The bar is 60 pixels narrower than the text width, which leaves room for the
            // right-aligned percentage label beside it.
            barra = new BarraDL { Left = 38, Top = 400, Width = p.Width - 76 - 60, Height = 12 };
            p.Controls.Add(barra);
            lblPorcentaje = Etiqueta("0 %", 11, FontStyle.Bold, Tema.Verde, p.Width - 38 - 52, 394, 52, 24);
            lblPorcentaje.TextAlign = ContentAlignment.MiddleRight;
            p.Controls.Add(lblPorcentaje);
            lblProgreso = Etiqueta("", 9.5f, FontStyle.Regular, Tema.Suave, 38, 424, p.Width - 76, 22);
            lblProgreso.AutoEllipsis = true;
            p.Controls.Add(lblProgreso);
            return p;
        }

        /// <summary>
        /// Rebuilds the step list from inst.Pasos each time the install reports a change, and does
        /// nothing before inst exists. All old rows are removed and disposed first, with layout
        /// suspended while the new ones are added.
        /// </summary>
        void PintarPasos()
        {
            if (inst == null) return;
            listaPasos.SuspendLayout();
            foreach (Control c in Hijos(listaPasos)) { listaPasos.Controls.Remove(c); c.Dispose(); }
            int y = 0;
            foreach (Paso paso in inst.Pasos)
            {
                var fila = new Panel { Left = 0, Top = y, Width = listaPasos.Width, Height = 30, BackColor = Tema.Fondo };
                // The icon is drawn from paso.Estado as it stands at paint time, so the animation
                // timer's repaints turn the spinner without rebuilding the rows.
                fila.Paint += (s, e) => PintarIcono(e.Graphics, paso.Estado, 4, 7);
                // Title colour is dim when skipped, red on error, amber on a warning and normal
                // text otherwise; the step in progress is also drawn bold.
                Color c = paso.Estado == Estado.Omitido ? Tema.Tenue
                        : paso.Estado == Estado.Error ? Tema.Rojo
                        : paso.Estado == Estado.Aviso ? Tema.Ambar : Tema.Texto;
                fila.Controls.Add(Etiqueta(paso.Titulo, 10.5f,
                                           paso.Estado == Estado.Haciendo ? FontStyle.Bold : FontStyle.Regular,
                                           c, 36, 6, 400, 24));
                // The right-hand detail appears only for skipped, warning and error steps, and a
                // null Detalle shows as empty text.
                var det = Etiqueta((paso.Estado == Estado.Omitido || paso.Estado == Estado.Aviso || paso.Estado == Estado.Error)
                                   ? (paso.Detalle ?? "") : "",
                                   9, FontStyle.Regular, paso.Estado == Estado.Omitido ? Tema.Tenue : c,
                                   400, 8, fila.Width - 404, 22);
                det.TextAlign = ContentAlignment.MiddleRight;
                det.AutoEllipsis = true;
                fila.Controls.Add(det);
                listaPasos.Controls.Add(fila);
                y += 31;
            }
            listaPasos.ResumeLayout();
        }

        /// <summary>
        /// Draws a 20-pixel status icon with its top-left corner at x, y: a filled green check when
        /// done, a hollow circle with a dash when skipped, amber with a mark for a warning, red
        /// with a cross on error, a turning arc while in progress, and a plain outline for any
        /// other state.
        /// </summary>
        static void PintarIcono(Graphics g, Estado e, int x, int y)
        {
            Tema.Calidad(g);
            var r = new Rectangle(x, y, 20, 20);
            switch (e)
            {
                case Estado.Hecho:
                    using (var b = new SolidBrush(Tema.Verde)) g.FillEllipse(b, r);
                    using (var p = new Pen(Color.FromArgb(5, 18, 8), 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                        g.DrawLines(p, new[] { new Point(x + 5, y + 10), new Point(x + 9, y + 14), new Point(x + 15, y + 6) });
                    break;
                case Estado.Omitido:
                    using (var p = new Pen(Tema.Tenue, 1.5f)) { g.DrawEllipse(p, r); g.DrawLine(p, x + 6, y + 10, x + 14, y + 10); }
                    break;
                case Estado.Aviso:
                    using (var b = new SolidBrush(Tema.Ambar)) g.FillEllipse(b, r);
                    using (var p = new Pen(Color.FromArgb(40, 25, 0), 2f)) { g.DrawLine(p, x + 10, y + 5, x + 10, y + 11); g.DrawLine(p, x + 10, y + 14, x + 10, y + 15); }
                    break;
                case Estado.Error:
                    using (var b = new SolidBrush(Tema.Rojo)) g.FillEllipse(b, r);
                    using (var p = new Pen(Color.White, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    { g.DrawLine(p, x + 6, y + 6, x + 14, y + 14); g.DrawLine(p, x + 14, y + 6, x + 6, y + 14); }
                    break;
                case Estado.Haciendo:
                    using (var p = new Pen(Tema.Verde, 2.2f))
                        g.DrawArc(p, x + 2, y + 2, 16, 16, (Environment.TickCount / 3) % 360, 250);
                    break;
                default:
                    using (var p = new Pen(Tema.Linea, 1.5f)) g.DrawEllipse(p, r);
                    break;
            }
        }

        // -------------------------------------------------------------------
        Panel Final_()
        {
            // The texts start blank and are filled by PrepararFinal, and the sign-in button starts
            // hidden.
            var p = new Panel { Width = Ancho - Lat, Height = 516 };
            lblFinalTitulo = Etiqueta("¡Todo listo!", 26, FontStyle.Bold, Tema.Texto, 36, 30, 560, 52);
            p.Controls.Add(lblFinalTitulo);
            lblFinalTexto = Etiqueta("", 11, FontStyle.Regular, Tema.Suave, 38, 92, 540, 64);
            p.Controls.Add(lblFinalTexto);
            lblSesion = Etiqueta("", 10.5f, FontStyle.Regular, Tema.Ambar, 38, 180, 540, 60);
            p.Controls.Add(lblSesion);
            btnSesion = new BotonDL { Text = "Iniciar sesión en Claude", Primario = false, Left = 38, Top = 246, Width = 220, Height = 38, Visible = false };
            btnSesion.Click += (s, e) => IniciarSesion();
            p.Controls.Add(btnSesion);
            lblAvisos = Etiqueta("", 9.5f, FontStyle.Regular, Tema.Ambar, 38, 304, 540, 100);
            p.Controls.Add(lblAvisos);
            casAbrir = new CasillaDL { Text = "Abrir DORLABEX Studio ahora", Checked = true, Left = 38, Top = p.Height - 56, Width = 400 };
            p.Controls.Add(casAbrir);
            return p;
        }

        /// <summary>
        /// Fills the final page for success or failure. inst may be null; then there are no
        /// warnings, and the failure text falls back to a generic message.
        /// </summary>
        void PrepararFinal(bool ok)
        {
            var avisos = inst != null ? inst.Avisos : new List<string>();
            if (ok)
            {
                lblFinalTitulo.Text = avisos.Count > 0 ? "Instalado, con un detalle" : "¡Todo listo!";
                lblFinalTexto.Text = "DORLABEX Studio ya está en tu PC. Lo encuentras en el Escritorio y en el menú Inicio. Se abrirá en tu navegador.";
                // The sign-in prompt shows only when the CLI was already present, the run is a
                // demo, or Requisitos.RutaClaude now finds it, and Requisitos.ClaudeConSesion also
                // reports no session yet.
                bool pendiente = (!claude.Falta || op.Demo || Requisitos.RutaClaude() != null) && !Requisitos.ClaudeConSesion();
                lblSesion.Text = pendiente ? "Último paso: conecta tu cuenta de Claude. Sin ella, los agentes no pueden trabajar. Se abrirá una ventana y tu navegador para que inicies sesión." : "";
                btnSesion.Visible = pendiente;
                // Each warning becomes its own bullet line, and an empty list leaves the label
                // blank.
                lblAvisos.Text = avisos.Count == 0 ? "" : "Para revisar:\r\n• " + string.Join("\r\n• ", avisos.ToArray());
                casAbrir.Visible = true;
            }
            else
            {
                lblFinalTitulo.Text = "No se pudo instalar";
                lblFinalTexto.Text = (inst != null ? inst.Error : "Error desconocido") + "\r\nNo se ha cambiado nada más en tu PC. El detalle está en: " + Entorno.Log;
                // On failure the open-now checkbox is hidden, which also makes Terminar skip
                // launching the program.
                lblSesion.Text = ""; lblAvisos.Text = ""; casAbrir.Visible = false;
            }
        }
        // -------------------------------------------------------------------
        void Ir(int n)
        {
            // Clamps to 0–5, so Ir(-1) lands on page 0 and Ir(6) on page 5. The buttons are then
            // reset: Back shows only on pages 1–3, Cancel on pages 0–4, and Next's text and
            // enabled state depend on the page.
            pagina = Math.Max(0, Math.Min(5, n));
            for (int i = 0; i < paginas.Length; i++) paginas[i].Visible = i == pagina;
            lateral.Actual = pagina;
            atras.Visible = pagina >= 1 && pagina <= 3;
            cancelar.Visible = pagina <= 3;
            siguiente.Enabled = true; atras.Enabled = true;
            switch (pagina)
            {
                case 0: siguiente.Text = "Siguiente"; break;
                case 1: siguiente.Text = "Acepto"; siguiente.Enabled = casAcepto.Checked; break;
                // Next stays disabled here until detection has finished. A visit before that
                // starts Detectar, whose callback enables Next if this page is still showing.
                case 2: siguiente.Text = "Siguiente"; siguiente.Enabled = detectado; if (!detectado) Detectar(); break;
                case 3: siguiente.Text = "Instalar"; break;
                // During the install Next is shown disabled as a status label, Back is hidden, and
                // Cancel stays available.
                case 4: siguiente.Visible = true; siguiente.Enabled = false; siguiente.Text = "Instalando…"; atras.Visible = false; cancelar.Visible = true; break;
                case 5: siguiente.Text = "Terminar"; atras.Visible = false; cancelar.Visible = false; break;
            }
            // Next always uses the primary style, and Invalidate makes the custom button repaint
            // with its new text and state.
            siguiente.Primario = true;
            siguiente.Invalidate();
        }

        void Siguiente()
        {
            // From the options page, Next stops on invalid folders. Otherwise it shows the
            // progress page before Instalar starts, so the step list is drawn into a visible
            // panel. On the final page Next finishes instead of advancing.
            if (pagina == 3) { if (!ValidarOpciones()) return; Ir(4); Instalar(); return; }
            if (pagina == 5) { Terminar(); return; }
            Ir(pagina + 1);
        }

        /// <summary>
        /// Reads a UTF-8 text resource and turns every line ending into CRLF for the text box; CRLF
        /// is first folded to LF so that the second replace does not turn it into CR CR LF. Any
        /// failure, or a missing resource, yields a fixed placeholder sentence.
        /// </summary>
        static string TextoRecurso(string nombre)
        {
            try { using (var s = Archivos.Recurso(nombre)) if (s != null) using (var r = new StreamReader(s, System.Text.Encoding.UTF8)) return r.ReadToEnd().Replace("\r\n", "\n").Replace("\n", "\r\n"); }
            catch { }
            return "(No se pudo leer este documento.)";
        }

        Panel Licencia_()
        {
            var p = new Panel { Width = Ancho - Lat, Height = 516 };
            Cabecera(p, "Licencia y avisos", "Lee estas condiciones y cómo se tratan tus datos. Las encontrarás también en la carpeta «Legal» del programa.");
            var txt = new RichTextBox
            {
                Left = 38, Top = 122, Width = p.Width - 76, Height = 290,
                ReadOnly = true, BorderStyle = BorderStyle.None,
                BackColor = Tema.Tarjeta, ForeColor = Tema.Suave,
                Font = Tema.Fuente(9.5f), DetectUrls = false, TabStop = true,
            };
            // Both documents share one read-only box, separated by a line of 40 box-drawing
            // characters.
            txt.Text = TextoRecurso("LICENCIA.txt") + "\r\n\r\n" + new string('─', 40) + "\r\n\r\n" + TextoRecurso("PRIVACIDAD-Y-AVISOS.txt");
            p.Controls.Add(txt);
            casAcepto = new CasillaDL { Text = "He leído y acepto la licencia y el documento de privacidad y avisos", Left = 38, Top = 424, Width = p.Width - 76 };
            // The checkbox drives Next only while the licence page is showing; Ir reads it again
            // whenever the page is entered.
            casAcepto.CheckedChanged += (s, e) => { if (pagina == 1) siguiente.Enabled = casAcepto.Checked; };
            p.Controls.Add(casAcepto);
            return p;
        }

        /// <summary>
        /// Path.GetFullPath resolves relative text against the current directory and throws on
        /// empty or malformed paths, and any such exception lands in the catch and shows the hint.
        /// The length check rejects bare roots: C:\ is 3 characters and fails, while C:\a is 4 and
        /// passes. Both folders are stored in op only when both pass.
        /// </summary>
        bool ValidarOpciones()
        {
            try
            {
                string c = Path.GetFullPath(txtCarpeta.Text.Trim());
                string d = Path.GetFullPath(txtDatos.Text.Trim());
                if (c.Length < 4 || d.Length < 4) throw new ArgumentException();
                op.Carpeta = c; op.Datos = d;
                return true;
            }
            catch
            {
                MessageBox.Show(this, "Escribe unas carpetas válidas, por ejemplo C:\\Users\\tú\\DORLABEX Studio.",
                                "DORLABEX Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
        }

        /// <summary>
        /// Runs the three detections on a background thread and hands the results back with
        /// BeginInvoke, so py, git, claude and detectado are only written on the UI thread. If the
        /// window has already closed, BeginInvoke throws and the catch drops the result. As a
        /// background thread, it does not keep the process alive after the window closes.
        /// </summary>
        void Detectar()
        {
            lblReqEstado.Text = "Comprobando qué tienes ya instalado…";
            var hilo = new Thread(() =>
            {
                // detección en otro hilo, para no bloquear la ventana
                Requisito py2 = Requisitos.Python(), git2 = Requisitos.Git(), cl2 = Requisitos.Claude();
                try
                {
                    BeginInvoke((Action)(() =>
                    {
                        py = py2; git = git2; claude = cl2; detectado = true;
                        MostrarRequisitos();
                        if (pagina == 2) siguiente.Enabled = true;
                    }));
                }
                catch { }
            }) { IsBackground = true };
            hilo.Start();
        }

        /// <summary>
        /// Copies the checkbox states and detection results into op, creates the Instalacion and
        /// runs it on a background thread. It needs py, git and claude to be set; the requirements
        /// page ensures this, because Next stays locked there until detection finishes.
        /// </summary>
        void Instalar()
        {
            op.Escritorio = casEsc.Checked;
            op.Inicio = casInicio.Checked;
            op.RegistroAnonimo = casRegistro.Checked;
            op.Python = py; op.Git = git; op.Claude = claude;
            op.InstalarPython = py.Instalar; op.InstalarGit = git.Instalar; op.InstalarClaude = claude.Instalar;
            inst = new Instalacion(op);
            instalando = true;
            // Both callbacks arrive on the worker thread, so they move to the UI thread with
            // BeginInvoke; failures after the window has gone are swallowed.
            inst.AlCambiar = p =>
            {
                try { BeginInvoke((Action)(() => PintarPasos())); } catch { }
            };
            inst.AlProgreso = (pc, txt) =>
            {
                try
                {
                    BeginInvoke((Action)(() =>
                    {
                        barra.Valor = pc;
                        lblPorcentaje.Text = pc + " %";
                        if (!string.IsNullOrEmpty(txt)) lblProgreso.Text = txt;
                    }));
                }
                catch { }
            };
            PintarPasos();
            // Repaints the step list and its child rows every 60 ms so the in-progress spinner
            // keeps turning; it stops when the worker reports back.
            var anim = new System.Windows.Forms.Timer { Interval = 60 };
            anim.Tick += (s, e) => { if (instalando) listaPasos.Invalidate(true); };
            anim.Start();
            hilo = new Thread(() =>
            {
                bool ok = false;
                // An exception from Ejecutar becomes inst.Error and leaves ok false, so the
                // failure page always has a message to show.
                try { ok = inst.Ejecutar(); }
                catch (Exception ex) { inst.Error = ex.Message; }
                try
                {
                    BeginInvoke((Action)(() =>
                    {
                        // Clearing instalando and setting terminado lets FormClosing allow the
                        // window to close from here on.
                        instalando = false; terminado = true;
                        anim.Stop();
                        PrepararFinal(ok);
                        Ir(5);
                        // After a failure the final page offers only Close. Terminar then just
                        // closes, because PrepararFinal hid the open-now checkbox.
                        if (!ok) { cancelar.Visible = false; siguiente.Text = "Cerrar"; }
                    }));
                }
                catch { }
            }) { IsBackground = true };
            hilo.Start();
        }

        /// <summary>
        /// Starts the CLI's auth login with all three standard streams redirected and shows a modal
        /// dialog while it runs. Every output or error line is logged, and the last line holding an
        /// https URL with oauth in it is kept for the browser button. A code typed by the user goes
        /// to the process's standard input. The dialog closes with OK once a session exists, or
        /// with Abort if the process exits first.
        /// </summary>
        void IniciarSesion()
        {
            string exe = Requisitos.RutaClaude();
            // Without an executable path there is nothing to start, so the user is sent to a
            // terminal instead.
            if (exe == null) { MessageBox.Show(this, "No encuentro Claude Code. Abre una terminal nueva y escribe: claude", "DORLABEX Studio", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            string urlLogin = null;
            Process p;
            try
            {
                p = Process.Start(new ProcessStartInfo(exe, "auth login")
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    WorkingDirectory = Entorno.Perfil,
                });
                DataReceivedEventHandler h = (s2, e2) =>
                {
                    if (e2.Data == null) return;
                    Registro.Escribir("claude auth login: " + e2.Data);
                    // Takes the URL up to the next whitespace; a later matching line replaces an
                    // earlier match.
                    Match m = Regex.Match(e2.Data, @"https://\S*oauth\S*");
                    if (m.Success) urlLogin = m.Value;
                };
                // The same handler serves both streams, so the URL is found whichever stream
                // prints it.
                p.OutputDataReceived += h; p.ErrorDataReceived += h;
                p.BeginOutputReadLine(); p.BeginErrorReadLine();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "DORLABEX Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            var d = new Form
            {
                Text = "Conectar tu cuenta de Claude", FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(520, 250),
                BackColor = Tema.Fondo, ForeColor = Tema.Texto, MaximizeBox = false, MinimizeBox = false,
                ShowInTaskbar = false, Font = Tema.Fuente(10),
            };
            d.Controls.Add(Etiqueta("Conecta tu cuenta de Claude", 14, FontStyle.Bold, Tema.Texto, 24, 20, 470, 30));
            d.Controls.Add(Etiqueta("Se abrió tu navegador (si no lo ves, búscalo en la barra de tareas o pulsa «Abrir el navegador»). Inicia sesión y pulsa «Autorizar». Si la página te muestra un código, pégalo aquí:",
                                    10, FontStyle.Regular, Tema.Suave, 26, 58, 470, 62));
            var cajaFondo = new Panel { Left = 26, Top = 128, Width = 468, Height = 34, BackColor = Tema.Tarjeta };
            cajaFondo.Paint += (sender, args) =>
            {
                Tema.Calidad(args.Graphics);
                using (var b = new Pen(Tema.Linea))
                using (var path = Tema.Redondo(new Rectangle(0, 0, cajaFondo.Width - 1, cajaFondo.Height - 1), 8))
                    args.Graphics.DrawPath(b, path);
            };
            var codigo = new TextBox { BorderStyle = BorderStyle.None, BackColor = Tema.Tarjeta, ForeColor = Tema.Texto, Font = Tema.Fuente(10), Left = 12, Top = 8, Width = 444 };
            cajaFondo.Controls.Add(codigo);
            d.Controls.Add(cajaFondo);
            var estado = Etiqueta("Esperando a que inicies sesión…", 9.5f, FontStyle.Regular, Tema.Tenue, 26, 172, 470, 22);
            d.Controls.Add(estado);
            var btnEnviar = new BotonDL { Text = "Enviar código", Primario = true, Left = 254, Top = 202, Width = 130, Height = 36 };
            var btnCancelar = new BotonDL { Text = "Cancelar", Left = 394, Top = 202, Width = 100, Height = 36 };
            d.Controls.Add(btnEnviar); d.Controls.Add(btnCancelar);
            // Si no se abrió solo, el botón lo abre.
            var btnWeb = new BotonDL { Text = "Abrir el navegador", Left = 26, Top = 202, Width = 170, Height = 36 };
            d.Controls.Add(btnWeb);
            btnWeb.Click += (s, e) =>
            {
                // Before any URL has been seen, the button only updates the status line.
                try { if (urlLogin != null) Process.Start(new ProcessStartInfo(urlLogin) { UseShellExecute = true }); else estado.Text = "Todavía estoy preparando el enlace… prueba en unos segundos."; }
                catch { }
            };
            // Al abrirse no debe quedarse tapado por la ventana de DORLABEX Studio — si no, el
            // botón parece que no hace nada y lo más fácil es cancelar. La traemos delante
            // una vez, sin dejarla encima de todo el rato.
            d.Shown += (s, e) => { d.TopMost = false; d.Activate(); };
            btnEnviar.Click += (s, e) =>
            {
                string cod = codigo.Text.Trim();
                // Empty input is ignored, and a failed write, for example after the process has
                // exited, is swallowed.
                if (cod.Length > 0) { try { p.StandardInput.WriteLine(cod); estado.Text = "Código enviado, comprobando…"; } catch { } }
            };
            btnCancelar.Click += (s, e) => d.Close();
            var rel = new System.Windows.Forms.Timer { Interval = 1500 };
            // Every 1.5 seconds, checks for a session or an exited process. The session is checked
            // again to pick the result, so a process that exits right after signing in still
            // counts as OK.
            rel.Tick += (s, e) => { if (p.HasExited || Requisitos.ClaudeConSesion()) { rel.Stop(); d.DialogResult = Requisitos.ClaudeConSesion() ? DialogResult.OK : DialogResult.Abort; d.Close(); } };
            rel.Start();
            var r = d.ShowDialog(this);
            rel.Stop();
            rel.Dispose(); d.Dispose();
            // The process is stopped and released whichever way the dialog closed, so no login is
            // left waiting in the background.
            try { if (!p.HasExited) p.Kill(); } catch { }
            p.Dispose();
            // On success the button hides and the session line turns green. A plain Cancel gives
            // DialogResult.Cancel, which matches neither branch and leaves the page unchanged.
            if (r == DialogResult.OK) { btnSesion.Visible = false; lblSesion.Text = "Tu cuenta de Claude está conectada."; lblSesion.ForeColor = Tema.Verde; }
            // Abort significa que el programa no llegó a iniciar sesión.
            else if (r == DialogResult.Abort) MessageBox.Show(this, "No se pudo conectar la cuenta. Puedes volver a intentarlo con el botón, o más tarde desde una terminal con: claude auth login", "DORLABEX Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Launches the installed executable from op.Carpeta only when the open-now box is visible
        /// and ticked and the run is not a demo. A launch failure is ignored, and the wizard closes
        /// either way.
        /// </summary>
        void Terminar()
        {
            if (casAbrir.Visible && casAbrir.Checked && !op.Demo)
                try { Process.Start(new ProcessStartInfo(Path.Combine(op.Carpeta, "DORLABEX Studio.exe")) { UseShellExecute = true, WorkingDirectory = op.Carpeta }); } catch { }
            Close();
        }

        /// <summary>
        /// Before the install, returns the user's Yes or No to leaving. During the install it
        /// returns false whatever the answer. On Yes it asks inst to cancel and leaves the worker
        /// to finish and move to the final page, so the window never closes from here.
        /// </summary>
        bool ConfirmarCancelar()
        {
            if (instalando)
            {
                if (MessageBox.Show(this, "¿Seguro que quieres cancelar? Se deshará lo que ya se copió.", "DORLABEX Studio",
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return false;
                if (inst != null) inst.Cancelar();
                return false;
            }
            return MessageBox.Show(this, "¿Quieres salir de la instalación?", "DORLABEX Studio",
                                   MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>
        /// During the install only the cancellation request is sent; otherwise the wizard closes
        /// after a Yes.
        /// </summary>
        void Cancelar()
        {
            if (instalando) { ConfirmarCancelar(); return; }
            if (ConfirmarCancelar()) Close();
        }

        // -------------------------------------------------------------------
        void Silencioso()
        {
            py = Requisitos.Python(); git = Requisitos.Git(); claude = Requisitos.Claude();
            detectado = true;
            op.Python = py; op.Git = git; op.Claude = claude;
            // The variable counts only when it is exactly "1"; any other value, or its absence,
            // leaves SinRequisitos false.
            op.SinRequisitos = Environment.GetEnvironmentVariable("LANROTOR_SIN_REQUISITOS") == "1";
            inst = new Instalacion(op);
            Registro.AlEscribir = Console.Error.WriteLine;
            // As in the wizard, an exception from Ejecutar becomes inst.Error and a failed run.
            bool ok = false;
            try { ok = inst.Ejecutar(); }
            catch (Exception ex) { inst.Error = ex.Message; }
            Console.Error.WriteLine(ok ? "OK" : "ERROR " + inst.Error);
            Environment.ExitCode = ok ? 0 : 1;
            Close();
        }

        /// <summary>
        /// Pumps pending messages, waits 150 ms and pumps again so the last page change has
        /// painted, then renders the client area to a PNG in carpetaCapturas.
        /// </summary>
        void Foto(string nombre)
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(150);
            Application.DoEvents();
            using (var bmp = new Bitmap(ClientSize.Width, ClientSize.Height))
            {
                // Mono's DrawToBitmap paints the form alone, without its controls: there the
                // window is copied from the screen instead.
                if (Type.GetType("Mono.Runtime") != null)
                    using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(PointToScreen(Point.Empty), Point.Empty, bmp.Size);
                else
                    DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                bmp.Save(Path.Combine(carpetaCapturas, nombre), ImageFormat.Png);
            }
        }

        /// <summary>
        /// Walks all six pages in order, saving one screenshot each, then closes. The requirements
        /// page is filled by a detection run on the UI thread, not by Detectar, so the picture
        /// already shows the finished rows.
        /// </summary>
        void Capturas()
        {
            Directory.CreateDirectory(carpetaCapturas);
            Foto("1-bienvenida.png");
            Ir(1); casAcepto.Checked = true; Foto("2-licencia.png");
            Ir(2);
            py = Requisitos.Python(); git = Requisitos.Git(); claude = Requisitos.Claude();
            detectado = true; MostrarRequisitos(); siguiente.Enabled = true;
            Foto("3-requisitos.png");
            Ir(3); Foto("4-opciones.png");
            // simulación de instalación en marcha, sin tocar el disco de verdad
            op.Python = py; op.Git = git; op.Claude = claude; op.Demo = true;
            inst = new Instalacion(op);
            PintarPasos();
            Ir(4);
            // Step states are set by hand to picture an install part-way through; this needs
            // inst.Pasos to hold at least five steps.
            inst.Pasos[0].Estado = Estado.Hecho; inst.Pasos[1].Estado = Estado.Hecho; inst.Pasos[2].Estado = Estado.Hecho;
            inst.Pasos[3].Estado = Estado.Haciendo; inst.Pasos[4].Estado = Estado.Omitido;
            inst.Pasos[4].Detalle = "Ya estaba instalado";
            // The bar and texts get fixed demo values directly instead of coming through
            // AlProgreso.
            PintarPasos(); barra.Valor = 58; lblPorcentaje.Text = "58 %";
            lblProgreso.Text = "Descargando Python… 14 de 26 MB";
            Foto("5-instalando.png");
            // A fresh Instalacion replaces the one whose steps were edited, and only then is the
            // success page built.
            inst = new Instalacion(op); PrepararFinal(true); Ir(5); Foto("6-listo.png");
            Close();
        }
    }
}
