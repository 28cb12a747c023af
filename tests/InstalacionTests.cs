/*
 * The install's rules, through Instalacion as the wizard runs it: a prerequisite that can't be
 * had is only a warning, Cancel removes what the run made, and extraction refuses an entry that
 * would land outside the program folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace LanroTor.Tests
{
    public class InstalacionTests
    {
        [Fact]
        public void Un_requisito_que_no_se_puede_instalar_es_un_aviso_y_la_instalacion_sigue()
        {
            using (new Raiz())
            {
                // Python falta y está marcado; la descarga no puede llegar a ninguna parte aquí.
                var op = new Opciones
                {
                    Escritorio = false, Inicio = false,
                    Python = new Requisito(), Git = new Requisito { Presente = true }, Claude = new Requisito { Presente = true },
                };
                var inst = new Instalacion(op);
                Assert.True(inst.Ejecutar());
                Assert.Equal(Estado.Aviso, inst.Pasos[3].Estado);
                Assert.StartsWith("Python: ", Assert.Single(inst.Avisos));
                Assert.Equal("Ya estaba instalado", inst.Pasos[4].Detalle);
                Assert.Equal("Falta Python", inst.Pasos[6].Detalle);
                Assert.True(File.Exists(Path.Combine(op.Carpeta, "DORLABEX Studio.exe")));
            }
        }

        [Fact]
        public void Cancelar_durante_la_copia_quita_lo_que_se_hizo()
        {
            using (var r = new Raiz())
            {
                var op = new Opciones { SinRequisitos = true };
                var inst = new Instalacion(op);
                inst.AlProgreso = (pc, texto) => inst.Cancelar();
                Assert.False(inst.Ejecutar());
                Assert.Contains("cancelado", inst.Error);
                Assert.Equal(Estado.Error, inst.Pasos[0].Estado);
                Assert.Equal(Estado.Pendiente, inst.Pasos[1].Estado);
                Assert.False(Directory.Exists(Path.Combine(r.Ruta, "programas")));
            }
        }

        [Fact]
        public void La_extraccion_rechaza_una_entrada_que_sale_de_la_carpeta()
        {
            using (var r = new Raiz())
            {
                var zip = new MemoryStream();
                using (var z = new ZipArchive(zip, ZipArchiveMode.Create, true))
                using (var w = new StreamWriter(z.CreateEntry("../fuera.txt").Open()))
                    w.Write("no");
                zip.Position = 0;
                string destino = Path.Combine(r.Ruta, "destino");
                var ex = Assert.Throws<IOException>(() => Archivos.Extraer(zip, destino, (pc, n) => { }, () => false));
                Assert.Contains("../fuera.txt", ex.Message);
                Assert.False(File.Exists(Path.Combine(r.Ruta, "fuera.txt")));
            }
        }
    }
}
