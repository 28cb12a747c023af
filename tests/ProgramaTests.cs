/*
 * The installer as a program, started with its switches: the unattended run (twice, and failing),
 * the demo that writes nothing, and the captures of every page.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;

namespace LanroTor.Tests
{
    public class ProgramaTests
    {
        /// <summary>
        /// The installer is taken from the test output folder, next to the test assembly.
        /// </summary>
        static readonly string Instalador = Path.Combine(Ayuda.Bin, "LanroTor.exe");

        [Fact]
        public void Silencioso_instala_y_se_puede_repetir_encima()
        {
            using (new Raiz())
            {
                for (int vez = 0; vez < 2; vez++)
                {
                    string error;
                    // Correr reads all of standard error before waiting up to 120 s. The second
                    // pass runs over the first install and must give the same result.
                    Assert.Equal(0, Ayuda.Correr(Instalador, "/SILENCIOSO", out error, "LANROTOR_SIN_REQUISITOS=1"));
                    Assert.Contains("Copiar DORLABEX Studio: Hecho", error);
                    Assert.EndsWith("OK", error.Trim());
                }
                string carpeta = Entorno.CarpetaPorDefecto;
                // The paths use forward slashes; Path.Combine keeps them as given.
                foreach (string f in new[] { "DORLABEX Studio.exe", "runtime/node.exe", "app/studio/servidor.mjs", "Legal/PRIVACIDAD-Y-AVISOS.txt" })
                    Assert.True(File.Exists(Path.Combine(carpeta, f)), f);
                Assert.Contains("datos = " + Entorno.DatosPorDefecto, File.ReadAllText(Path.Combine(carpeta, "config.ini")));
            }
        }

        [Fact]
        public void Silencioso_que_falla_sale_con_1_y_deshace_la_copia()
        {
            using (var r = new Raiz())
            {
                // Un archivo donde va la carpeta de datos.
                Directory.CreateDirectory(Entorno.Perfil);
                // An empty file sits where the data folder should go, so the data-folder step
                // fails after the copy. Exit code 1 and no "programas" folder show the copy was
                // undone.
                File.WriteAllText(Entorno.DatosPorDefecto, "");
                string error;
                Assert.Equal(1, Ayuda.Correr(Instalador, "/SILENCIOSO", out error, "LANROTOR_SIN_REQUISITOS=1"));
                Assert.Contains("ERROR No se pudo completar «Crear tus carpetas de datos»", error);
                Assert.False(Directory.Exists(Path.Combine(r.Ruta, "programas")));
            }
        }

        [Fact]
        public void La_demostracion_no_escribe_nada()
        {
            using (var r = new Raiz())
            {
                string error;
                // The root must stay empty after the run, so GetFileSystemEntries returns nothing.
                Assert.Equal(0, Ayuda.Correr(Instalador, "/SILENCIOSO /DEMO", out error));
                Assert.EndsWith("OK", error.Trim());
                Assert.Empty(Directory.GetFileSystemEntries(r.Ruta));
            }
        }

        [Fact]
        public void Las_capturas_muestran_las_seis_pantallas_dibujadas()
        {
            // Raiz("nuevo") sets LANROTOR_SIMULAR to "nuevo" for the installer started below.
            using (var r = new Raiz("nuevo"))
            {
                string carpeta = Path.Combine(r.Ruta, "capturas"), error;
                Assert.Equal(0, Ayuda.Correr(Instalador, "/CAPTURAS=" + carpeta, out error));
                string[] fotos = Directory.GetFiles(carpeta, "*.png");
                // One PNG is expected for each of the six pages.
                Assert.Equal(6, fotos.Length);
                // Con los controles dibujados hay texto suavizado: muchos colores, no un fondo liso.
                foreach (string f in fotos)
                    using (var foto = new Bitmap(f))
                    {
                        var colores = new HashSet<int>();
                        // Every third pixel in each direction is sampled. A 600×400 capture gives
                        // 200 × 134 = 26800 samples, and more than 40 distinct ARGB values must
                        // appear among them.
                        for (int x = 0; x < foto.Width; x += 3)
                            for (int y = 0; y < foto.Height; y += 3) colores.Add(foto.GetPixel(x, y).ToArgb());
                        Assert.True(colores.Count > 40, f + ": " + colores.Count + " colores");
                    }
            }
        }
    }
}
