/*
 * The wizard's jobs, through its own pages and buttons: the licence lock, the requirements page
 * after detection, the options page refusing a bad folder, a whole install, and connecting a
 * Claude account with the stand-in on PATH.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LanroTor.Tests
{
    public class AsistenteTests
    {
        static Asistente Abrir()
        {
            var a = new Asistente(new string[0]);
            a.Show();
            return a;
        }

        static int Pagina(Asistente a) { return Ayuda.Campo<int>(a, "pagina"); }
        static BotonDL Siguiente(Asistente a) { return Ayuda.Campo<BotonDL>(a, "siguiente"); }

        [Fact]
        public void La_licencia_se_lee_y_bloquea_Siguiente_hasta_marcar_la_casilla()
        {
            using (new Raiz())
            using (var a = Abrir())
            {
                Siguiente(a).PerformClick();
                Assert.Equal(1, Pagina(a));
                string texto = Ayuda.Todos(Ayuda.Campo<Panel[]>(a, "paginas")[1]).OfType<RichTextBox>().Single().Text;
                Assert.Contains("LICENCIA DE USO", texto);
                Assert.Contains("PRIVACIDAD Y AVISOS", texto);
                Assert.False(Siguiente(a).Enabled);
                Ayuda.Campo<CasillaDL>(a, "casAcepto").Checked = true;
                Assert.True(Siguiente(a).Enabled);
                Siguiente(a).PerformClick();
                Assert.Equal(2, Pagina(a));
            }
        }

        [Fact]
        public void Los_requisitos_se_muestran_cuando_termina_la_deteccion()
        {
            foreach (string modo in new[] { "nuevo", "completo" })
                using (new Raiz(modo))
                using (var a = Abrir())
                {
                    Ayuda.Llamar(a, "Ir", 2);
                    Assert.False(Siguiente(a).Enabled);
                    Assert.True(Ayuda.Esperar(() => Siguiente(a).Enabled));
                    // Solo lo que falta lleva la casilla de instalar.
                    int casillas = Ayuda.Campo<System.Collections.Generic.List<CasillaDL>>(a, "casReq").Count;
                    string estado = Ayuda.Campo<Label>(a, "lblReqEstado").Text;
                    if (modo == "nuevo") { Assert.Equal(3, casillas); Assert.StartsWith("Esto es lo que vamos a instalar", estado); }
                    else { Assert.Equal(0, casillas); Assert.StartsWith("Tu PC ya tiene todo", estado); }
                }
        }

        [Fact]
        public void Las_opciones_no_aceptan_una_carpeta_vacia()
        {
            using (new Raiz("completo"))
            using (var a = Abrir())
            {
                Ayuda.Llamar(a, "Ir", 3);
                Ayuda.Campo<TextBox>(a, "txtCarpeta").Text = "  ";
                string aviso = null;
                var reloj = new Timer { Interval = 100 };
                reloj.Tick += (s, e) =>
                {
                    Form caja = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != a);
                    if (caja != null) { reloj.Stop(); aviso = caja.Text; caja.Close(); }
                };
                reloj.Start();
                Siguiente(a).PerformClick();
                Assert.Equal("DORLABEX Studio", aviso);
                Assert.Equal(3, Pagina(a));
            }
        }

        [Fact]
        public void El_asistente_instala_en_las_carpetas_elegidas()
        {
            using (var r = new Raiz("completo"))
            using (var a = Abrir())
            {
                Siguiente(a).PerformClick();
                Ayuda.Campo<CasillaDL>(a, "casAcepto").Checked = true;
                Siguiente(a).PerformClick();
                Assert.True(Ayuda.Esperar(() => Siguiente(a).Enabled));
                Siguiente(a).PerformClick();
                string carpeta = Path.Combine(r.Ruta, "mi programa"), datos = Path.Combine(r.Ruta, "mis datos");
                Ayuda.Campo<TextBox>(a, "txtCarpeta").Text = carpeta;
                Ayuda.Campo<TextBox>(a, "txtDatos").Text = datos;
                Siguiente(a).PerformClick();
                Assert.Equal(4, Pagina(a));
                Assert.True(Ayuda.Esperar(() => Pagina(a) == 5, 60000));
                Assert.NotEqual("No se pudo instalar", Ayuda.Campo<Label>(a, "lblFinalTitulo").Text);
                foreach (string f in new[] { "DORLABEX Studio.exe", "runtime/node.exe", "app/studio/servidor.mjs", "Legal/LICENCIA.txt" })
                    Assert.True(File.Exists(Path.Combine(carpeta, f)), f);
                Assert.Contains("datos = " + datos, File.ReadAllText(Path.Combine(carpeta, "config.ini")));
                foreach (string d in new[] { "proyectos", "clientes", "dataroom", "empresa", "registro" })
                    Assert.True(Directory.Exists(Path.Combine(datos, d)), d);
                Assert.Contains("Copiar DORLABEX Studio: Hecho", File.ReadAllText(Entorno.Log));
            }
        }

        [Fact]
        public void Claude_Code_en_el_PATH_se_detecta_y_la_cuenta_se_conecta_con_un_codigo()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Ayuda.Stubs + Path.PathSeparator + path);
            try
            {
                using (new Raiz())
                using (var a = Abrir())
                {
                    Requisito claude = Requisitos.Claude();
                    Assert.True(claude.Presente);
                    Assert.Equal("2.1.0", claude.Version);
                    Assert.False(Requisitos.ClaudeConSesion());
                    Directory.CreateDirectory(Entorno.Perfil);
                    var reloj = new Timer { Interval = 200 };
                    reloj.Tick += (s, e) =>
                    {
                        Form d = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Conectar tu cuenta de Claude");
                        if (d == null) return;
                        reloj.Stop();
                        Ayuda.Todos(d).OfType<TextBox>().Single().Text = "codigo-de-prueba";
                        Ayuda.Todos(d).OfType<BotonDL>().Single(b => b.Text == "Enviar código").PerformClick();
                    };
                    reloj.Start();
                    Ayuda.Llamar(a, "IniciarSesion");
                    Label sesion = Ayuda.Campo<Label>(a, "lblSesion");
                    Assert.Equal("Tu cuenta de Claude está conectada.", sesion.Text);
                    Assert.Equal(Tema.Verde, sesion.ForeColor);
                }
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }
    }
}
