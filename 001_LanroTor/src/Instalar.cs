/*
 * Creates Windows shortcuts through late-bound WScript.Shell, unpacks zip packages while refusing
 * entries that resolve outside the target folder, copies and measures folder trees, and reads
 * resources embedded in the running assembly. Extraer reports a whole-number percentage and the
 * current entry path after each entry, and throws OperationCanceledException when cancelled.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace LanroTor
{
    // Accesos directos de Windows con WScript.Shell, sin referencias COM en el proyecto.
    static class Accesos
    {
        public static void Crear(string archivoLnk, string destino, string argumentos, string trabajo, string icono, string descripcion)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(archivoLnk));
            // Con IWshRuntimeLibrary la lógica de siempre, pero por reflexión
            // porque el proyecto no lleva referencias COM.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            // CreateShortcut only builds the shortcut object; the properties are set next, and
            // nothing is written to disk until Save.
            object acceso = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { archivoLnk });
            Type ta = acceso.GetType();
            Action<string, object> poner = delegate(string p, object v)
            {
                ta.InvokeMember(p, BindingFlags.SetProperty, null, acceso, new object[] { v });
            };
            poner("TargetPath", destino);
            poner("Arguments", argumentos ?? "");
            poner("WorkingDirectory", trabajo ?? "");
            // Without an icon, the target itself supplies it.
            poner("IconLocation", icono ?? destino);
            poner("Description", descripcion ?? "");
            ta.InvokeMember("Save", BindingFlags.InvokeMethod, null, acceso, null);
        }
    }

    static class Archivos
    {
        // Extracción que no deja salir del destino.
        public static void Extraer(Stream zip, string destino, Action<int, string> progreso, Func<bool> cancelado)
        {
            // The trailing separator keeps a sibling such as C:\dest2 from passing as inside
            // C:\dest.
            string raiz = Path.GetFullPath(destino).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (ZipArchive z = new ZipArchive(zip, ZipArchiveMode.Read))
            {
                int hecho = 0, total = z.Entries.Count;
                foreach (ZipArchiveEntry e in z.Entries)
                {
                    if (cancelado()) throw new OperationCanceledException();
                    string rel = e.FullName.Replace('/', Path.DirectorySeparatorChar);
                    // GetFullPath resolves ".." segments, so an entry like "..\x.dll" lands
                    // outside the root and is refused before anything is written.
                    string a = Path.GetFullPath(Path.Combine(destino, rel));
                    // The second test admits an entry that resolves to the root folder itself,
                    // such as "./".
                    if (!a.StartsWith(raiz, StringComparison.OrdinalIgnoreCase) &&
                        a.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar != raiz)
                        throw new IOException("El paquete trae una ruta no válida: " + e.FullName);
                    // Entries whose full name ends in "/" or that have no file part are folders,
                    // so they are only created.
                    if (e.FullName.EndsWith("/") || e.Name.Length == 0)
                        Directory.CreateDirectory(a);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(a));
                        e.ExtractToFile(a, true);
                    }
                    hecho++;
                    // With 8 entries, the third reports 3*100/8 = 37. Total is never zero here,
                    // because the loop only runs when there are entries.
                    progreso(hecho * 100 / total, rel);
                }
            }
        }

        /// <summary>
        /// Recursive copy that overwrites files of the same name and leaves other files already in
        /// the destination in place.
        /// </summary>
        public static void CopiarCarpeta(string origen, string destino)
        {
            Directory.CreateDirectory(destino);
            foreach (string f in Directory.GetFiles(origen))
                File.Copy(f, Path.Combine(destino, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(origen))
                CopiarCarpeta(d, Path.Combine(destino, Path.GetFileName(d)));
        }

        /// <summary>
        /// Sums file sizes across the whole tree. If the folder is missing or cannot be listed, it
        /// returns 0.
        /// </summary>
        public static long Tamano(string carpeta)
        {
            long total = 0;
            try
            {
                foreach (FileInfo f in new DirectoryInfo(carpeta).GetFiles("*", SearchOption.AllDirectories))
                    total += f.Length;
            }
            catch { }
            return total;
        }

        // Recurso incrustado en el ejecutable del lanzador.
        public static Stream Recurso(string nombre)
        {
            // Returns null when no resource has that name.
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(nombre);
        }

        public static bool TieneRecurso(string nombre)
        {
            // Checks for the resource without opening a stream.
            return Assembly.GetExecutingAssembly().GetManifestResourceInfo(nombre) != null;
        }
    }
}
