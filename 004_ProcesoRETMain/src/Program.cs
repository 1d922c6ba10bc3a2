/*
 * Runs one pass over a set of configured folders and loads the files found there into a database.
 * Main stops at once when a process named Monitor_ProcesoRET or ProcesoRET is running. Otherwise
 * it reads the backup paths and the folders to watch from appSettings, gets the HISTORIAL
 * connection string, and stops unless the database reports it has been migrated. Each file is
 * routed by extension to a Procesar method, which reports back through two ref flags: processed
 * files are backed up and moved to Procesados with a hash suffix, discarded ones go to
 * Descartados, failures go to Errores, and anything else stays for the next pass. After each
 * folder it calls ProcesarDatosMovimientosEstados and stamps the folder with the current time.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;

namespace ProcesoRETMain
{
    /// <summary>
    /// All state is static and shared by Main and the helpers; the backup paths and connection
    /// string are set in Main before any file is handled.
    /// </summary>
    class Program
    {
        static private String pathArchivoLog;
        static private string ConnectionString;
        /// <summary>
        /// Every processed file is copied here before it is moved. The RutaCarpetaBackup key must
        /// exist: if it is missing, ToString throws, and the outer catch in Main logs it as fatal
        /// and ends the run.
        /// </summary>
        static private string RutaCarpetaBackup = "";
        /// <summary>
        /// Stays empty unless the RutaCarpetaBackup2 key is present, and the second copy is skipped
        /// while it is empty.
        /// </summary>
        static private string RutaCarpetaBackup2 = "";

        /// <summary>
        /// Any exception outside the per-file handler ends the whole pass: it is logged as fatal,
        /// the remaining folders are not visited, and the finally still logs the end.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                pathArchivoLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Alpha 2000\SIM-UP\Logs\ProcesoRETMain_" + DateTime.Now.Date.ToString("yyyyMMdd") + ".log");
                Alpha.Util.Log.Logger.Info("Iniciando servicio ProcesoRET");
                // Both process checks run before any configuration or database access, so when
                // either process is found nothing is read, moved or written.
                Process[] procesos = Process.GetProcessesByName("Monitor_ProcesoRET");
                if (procesos.Length > 0)
                {
                    Alpha.Util.Log.Logger.Error("Se detectó un proceso incompatible con este servicio: Monitor_ProcesoRET.exe");
                    return;
                }
                procesos = Process.GetProcessesByName("ProcesoRET");
                if (procesos.Length > 0)
                {
                    Alpha.Util.Log.Logger.Error("Se detectó un proceso incompatible con este servicio: ProcesoRET.exe");
                    return;
                }

                #region Inicializar BACKUP
                Alpha.Util.Log.Logger.Info("Inicializando backup");

                #endregion
                RutaCarpetaBackup = System.Configuration.ConfigurationManager.AppSettings["RutaCarpetaBackup"].ToString();
                if (System.Configuration.ConfigurationManager.AppSettings["RutaCarpetaBackup2"] != null)
                {
                    RutaCarpetaBackup2 = System.Configuration.ConfigurationManager.AppSettings["RutaCarpetaBackup2"].ToString();
                }
	                // Persistencia is initialised with the HISTORIAL connection string before any
	                // other Persistencia call in Main, and the same string is also passed
	                // explicitly to every later call.
	                Alpha.DamNet.DamNetMain dmLib = new Alpha.DamNet.DamNetMain();
	                Alpha.DamNet.DatosConexionNet datos = dmLib.getDatosConexion("HISTORIAL");
	                ConnectionString = datos.ConnectionStringNet;                
	                ProcesoRETCargador.Persistencia.getInstancia.Inicializar(ConnectionString);
	                // Setting Password on the builder replaces that key's value, so the logged
	                // text carries ***** instead of the real password.
	                Alpha.Util.Log.Logger.Info(new System.Data.SqlClient.SqlConnectionStringBuilder(ConnectionString) { Password = "*****" }.ConnectionString);    
						
					pathArchivoLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Alpha 2000\SIM-UP\Logs\ProcesoRETServicio_" + DateTime.Now.Date.ToString("yyyyMMdd") + ".log");
								
					
                Alpha.Util.Log.Logger.Info("Leyendo configuración");

                List<DirectoryInfo> lstCarpetasMonitorear = new List<DirectoryInfo>();
                RutaCarpetaBackup =  System.Configuration.ConfigurationManager.AppSettings["RutaCarpetaBackup"].ToString();
                if (System.Configuration.ConfigurationManager.AppSettings["RutaCarpetaBackup2"] != null)
                {
                    RutaCarpetaBackup2 = System.Configuration.ConfigurationManager.AppSettings["RutaCarpetaBackup2"].ToString();
                }
                // Every key whose upper-cased name contains MONITOREAR names a folder to watch, so
                // CarpetaMonitorear1 and monitorear_b both count; keys with blank or
                // whitespace-only values are skipped. Folders are visited in the order the keys
                // are enumerated.
                foreach (string key in System.Configuration.ConfigurationManager.AppSettings.Keys)
                {
                    if (key.ToUpper().Contains("MONITOREAR") && !String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings[key].ToString().Trim()))
                    {
                        lstCarpetasMonitorear.Add(new DirectoryInfo(System.Configuration.ConfigurationManager.AppSettings[key]));
                    }
                }

                // The migration check runs after the folder list is built but before any folder is
                // touched, so an unmigrated database leaves every file where it is.
                if (!ProcesoRETCargador.Persistencia.getInstancia.SeHaMigrado(ConnectionString))
                {
                    Alpha.Util.Log.Logger.Error("ERROR: Se debe migrar la base de datos antes de correr el servicio ProcesoRET.");
                    return;
                }

                Alpha.Util.Log.Logger.Info("Monitoreando carpetas");

                DirectoryInfo dirProcesados = null;
                DirectoryInfo dirErrores = null;
                DirectoryInfo dirDescartados = null;

                string hashArchivo = "";
                DateTime inicioLectura = DateTime.Now;
                // The three target folders are recomputed for each watched folder, so each one
                // gets its own Procesados, Errores and Descartados subfolders beneath it.
                foreach (DirectoryInfo dirMonitoreado in lstCarpetasMonitorear)
                {
                    //inicializamos
                    dirProcesados = null;
                    dirErrores = null;
                    dirDescartados = null;

                    #region Crear carpetas si es que no existen
                    // CreateDirectory returns the info for the new folder, while an existing
                    // folder is wrapped directly. GetFiles below lists only files, so these
                    // subfolders are never taken as input.
                    string rutaDirProcesados = Path.Combine(dirMonitoreado.FullName, "Procesados");
                    if (!Directory.Exists(rutaDirProcesados))
                    {
                        dirProcesados = Directory.CreateDirectory(rutaDirProcesados);
                    }
                    else
                    {
                        dirProcesados = new DirectoryInfo(rutaDirProcesados);
                    }
                    string rutaDirErrores = Path.Combine(dirMonitoreado.FullName, "Errores");
                    if (!Directory.Exists(rutaDirErrores))
                    {
                        dirErrores = Directory.CreateDirectory(rutaDirErrores);
                    }
                    else
                    {
                        dirErrores = new DirectoryInfo(rutaDirErrores);
                    }
                    string rutaDirDescartados = Path.Combine(dirMonitoreado.FullName, "Descartados");
                    if (!Directory.Exists(rutaDirDescartados))
                    {
                        dirDescartados = Directory.CreateDirectory(rutaDirDescartados);
                    }
                    else
                    {
                        dirDescartados = new DirectoryInfo(rutaDirDescartados);
                    }

                    #endregion

                    // GetFiles returns an array of the folder's top-level files taken once, so
                    // files that arrive while the loop runs wait for the next pass.
                    foreach (FileInfo fArchivo in dirMonitoreado.GetFiles())
                    {
                        try
                        {
                            inicioLectura = DateTime.Now;
                            Alpha.Util.Log.Logger.Info("Leyendo archivo " + fArchivo.FullName);
                            bool procesado = false;
                            bool descartado = false;
                            // Matching ignores case, so .ret and .RET are treated alike. A file
                            // with any other extension, including the estadoprocesoret.info
                            // written by GrabarArchivoFecha, sets neither flag and stays where it
                            // is.
                            switch (fArchivo.Extension.ToUpper())
                            {
                                case ".RET":
                                    ProcesarArchivoRet(ref procesado, ref descartado, fArchivo, ConnectionString);
                                    break;
                                case ".SIMUP":
                                    ProcesarArchivoSimUp(ref procesado, ref descartado, fArchivo, dirDescartados, ConnectionString);
                                    break;
                                case ".ESTADO":
                                    ProcesarArchivoEstado(ref procesado, ref descartado, fArchivo, ConnectionString);
                                    break;
                                case ".VENCIMIENTO":
                                    ProcesarArchivoVencimiento(ref procesado, ref descartado, fArchivo, ConnectionString);
                                    break;
                                case ".TERCEROS":
                                    ProcesarArchivoTerceros(ref procesado, ref descartado, fArchivo, ConnectionString);
                                    break;
                                case ".USUARIO":
                                    ProcesarArchivoUsuario(ref procesado, ref descartado, fArchivo, ConnectionString);
                                    break;
                            }
                            // Procesado is checked before descartado. When neither flag is set, as
                            // with a .TERCEROS file written less than a minute ago, the file is
                            // left in place for a later pass.
                            if (procesado)
                            {
                                if (dirProcesados != null)
                                {
                                    // If hashing fails hashArchivo is "", and the processed name
                                    // then ends in a bare "-".
                                    hashArchivo = GetHash(fArchivo.FullName);
                                    //backup
                                    fArchivo.CopyTo(Path.Combine(RutaCarpetaBackup, fArchivo.Name), true);
                                    // Backups are copied with overwrite, so a later file with the
                                    // same name replaces the earlier backup. The copies are made
                                    // before the move, so they keep the file's original name.
                                    if (!string.IsNullOrEmpty(RutaCarpetaBackup2))
                                    {
                                        fArchivo.CopyTo(Path.Combine(RutaCarpetaBackup2, fArchivo.Name), true);
                                    }
                                    
                                    //fin backup
                                    fArchivo.MoveTo(Path.Combine(dirProcesados.FullName, fArchivo.Name + "-" + hashArchivo));
                                }
                                DateTime finLeido = DateTime.Now;
                                // inicioLectura is set when the file is read, so the time logged
                                // is the time spent on this file. For example, a file that took
                                // 90 s logs 1.5 minutes and 90 seconds.
                                TimeSpan diffLeido = (finLeido - inicioLectura);
                                // After MoveTo, fArchivo refers to the moved file, so the name
                                // stored here is the Procesados name ending in "-" plus the hash.
                                // Size is passed in megabytes and kilobytes: a 3,145,728-byte file
                                // gives 3.0 and 3072.0.
                                ProcesoRETCargador.Persistencia.getInstancia.InsertarLogArchivos(fArchivo.Name, hashArchivo, fArchivo.Length / 1024.0 / 1024, fArchivo.Length / 1024.0, diffLeido.TotalMinutes, diffLeido.TotalSeconds, ConnectionString);
                            }
                            else if (descartado)
                            {
                                // MoveTo does not overwrite. If Descartados already holds a file
                                // of that name, it throws, and the catch below sends the file to
                                // Errores instead.
                                if (dirDescartados != null)
                                {
                                    fArchivo.MoveTo(Path.Combine(dirDescartados.FullName, fArchivo.Name));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The move is skipped when Errores already holds a file of that name,
                            // or fails while the file is locked by its writer, so the file stays in
                            // the monitored folder and is retried on the next run. This catch also
                            // runs for failures that happen after the move to Procesados, in which
                            // case fArchivo already points into Procesados.
                            if (!File.Exists(Path.Combine(dirErrores.FullName, fArchivo.Name)))
                            {
                                try
                                {
                                    fArchivo.MoveTo(Path.Combine(dirErrores.FullName, fArchivo.Name));
                                }
                                catch (IOException)
                                {
                                }
                            }

                            // The hash is taken from wherever the file ended up: Errores,
                            // Procesados or the watched folder. If hashing fails, GetHash returns
                            // an empty string and the error row is still inserted with ex.Message
                            // and the file's current full path.
                            hashArchivo = GetHash(fArchivo.FullName);
                            ProcesoRETCargador.Persistencia.getInstancia.InsertarArchivoError(fArchivo.Name, hashArchivo, ex.Message, "", fArchivo.FullName, ConnectionString);
                            Alpha.Util.Log.Logger.Error("ERROR AL LEER ARCHIVO", ex);
                        }
                        finally
                        {
                            Alpha.Util.Log.Logger.Info("Termino de procesarse archivo " + fArchivo.FullName);
                        }
                    }
                    // Runs once per folder after all of its files, whether or not some of them
                    // failed. If it throws, the outer catch ends the pass, this folder gets no
                    // date stamp and later folders are skipped.
                    ProcesoRETCargador.Persistencia.getInstancia.ProcesarDatosMovimientosEstados(ConnectionString);
                    GrabarArchivoFecha(dirMonitoreado);
                }
            }
            catch (Exception ex)
            {
                Alpha.Util.Log.Logger.Fatal(ex);
            }
            finally
            {
                Alpha.Util.Log.Logger.Info("FINAL Monitoreando");
            }
        }

        /// <summary>
        /// Returns whatever getHashCodeSHA1FromFullPath gives for the file at Path. If that call
        /// throws, the error is logged and an empty string is returned, so neither the success path
        /// nor the error path in Main sees an exception from hashing.
        /// </summary>
        private static string GetHash(string Path)
        {
            try
            {
                return Alpha.Util.Cryptography.getHashCodeSHA1FromFullPath(Path);
            }
            catch (Exception ex)
            {
                Alpha.Util.Log.Logger.Error("ERROR AL OBTENER HASH DE " + Path, ex);
                return "";
            }
        }

        /// <summary>
        /// Opens with append set to false, so estadoprocesoret.info holds only the local time of
        /// the latest pass that finished this folder, written in the current culture's default
        /// format.
        /// </summary>
        private static void GrabarArchivoFecha(DirectoryInfo Carpeta)
        {
            using (StreamWriter sw = new StreamWriter(Path.Combine(Carpeta.FullName, "estadoprocesoret.info"), false))
            {
                sw.WriteLine(DateTime.Now);
            }
        }

        /// <summary>
        /// The base name, upper-cased, must be a valid destination number. Only the first line of
        /// the file is read as the user; an empty file makes ReadLine return null, which is passed
        /// on unchanged. An invalid name sets Descartado.
        /// </summary>
        private static void ProcesarArchivoUsuario(ref bool Procesado, ref bool Descartado, FileInfo Archivo, string ConnectionString)
        {
            string numeroDestinacionFromFile = Path.GetFileNameWithoutExtension(Archivo.Name).ToUpper();
            if (Alpha.Util.Validation.isValidDestinacion(numeroDestinacionFromFile))
            {
                string usuarioDespachante;
                using (StreamReader sr = new StreamReader(Archivo.FullName))
                {
                    usuarioDespachante = sr.ReadLine();
                }
                ProcesoRETCargador.Persistencia.getInstancia.ActualizarDespachoUsuario(numeroDestinacionFromFile, usuarioDespachante, ConnectionString);
                Procesado = true;
            }
            else
            {
                Procesado = false;
                Descartado = true;
            }
        }

        /// <summary>
        /// The base name must parse as a long: 123456.TERCEROS passes, ABC.TERCEROS is discarded. A
        /// valid file last written 30 seconds ago sets neither flag and waits for a later pass.
        /// Records are inserted one at a time, so if an insert throws partway, the earlier rows
        /// stay and the caller moves the file to Errores.
        /// </summary>
        private static void ProcesarArchivoTerceros(ref bool Procesado, ref bool Descartado, FileInfo Archivo, string ConnectionString)
        {
            long nroID;
            if (long.TryParse(Path.GetFileNameWithoutExtension(Archivo.FullName), out nroID))
            {
                //si el archivo se modifico hace mas de 1 min
                if (DateTime.Now - Archivo.LastWriteTime > TimeSpan.FromMinutes(1))
                {
                    ProcesoRETCargador.Lectura.ArchivoTerceros archivoTerceros = ProcesoRETCargador.Lectura.ArchivoTerceros.LeerArchivoTerceros(Archivo);
                    foreach (string[] dato in archivoTerceros.Registros)
                    {
                        ProcesoRETCargador.Persistencia.getInstancia.InsertarInfoTerceros(dato, Archivo, ConnectionString);
                    }
                    Procesado = true;
                }
            }
            else
            {
                Procesado = false;
                Descartado = true;
            }
        }
        
        /// <summary>
        /// The base name is validated as in the .USUARIO case. The whole file is parsed by
        /// LeerSIMUP and stored against that destination number in a single InsertarSimupCuit call.
        /// </summary>
        private static void ProcesarArchivoSimUp(ref bool Procesado, ref bool Descartado, FileInfo Archivo, DirectoryInfo CarpetaDescartados, string ConnectionString)
        {
            string numeroDestinacionFromFile = Path.GetFileNameWithoutExtension(Archivo.Name).ToUpper();
            if (Alpha.Util.Validation.isValidDestinacion(numeroDestinacionFromFile))
            {
                ProcesoRETCargador.Lectura.ArchivoSIMUP archivoSIMUP = ProcesoRETCargador.Lectura.ArchivoSIMUP.LeerSIMUP(Archivo.FullName);
                ProcesoRETCargador.Persistencia.getInstancia.InsertarSimupCuit(numeroDestinacionFromFile, archivoSIMUP, ConnectionString);
                Procesado = true;
            }
            else
            {
                Procesado = false;
                Descartado = true;
            }
        }
        /// <summary>
        /// Follows the same name and one-minute rules as ProcesarArchivoTerceros, but each record
        /// goes to InsertarInfoEstadosDJAI.
        /// </summary>
        private static void ProcesarArchivoEstado(ref bool Procesado, ref bool Descartado, FileInfo Archivo, string ConnectionString)
        {
            long nroID;
            if (long.TryParse(Path.GetFileNameWithoutExtension(Archivo.FullName), out nroID))
            {
                //si el archivo se modifico hace mas de 1 min
                if (DateTime.Now - Archivo.LastWriteTime > TimeSpan.FromMinutes(1))
                {
                    ProcesoRETCargador.Lectura.ArchivoEstado archivoEstado = ProcesoRETCargador.Lectura.ArchivoEstado.LeerArchivoEstado(Archivo);
                    foreach (string[] dato in archivoEstado.Registros)
                    {
                        ProcesoRETCargador.Persistencia.getInstancia.InsertarInfoEstadosDJAI(dato, Archivo, ConnectionString);
                    }
                    Procesado = true;
                }
            }
            else
            {
                Procesado = false;
                Descartado = true;
            }
        }
        /// <summary>
        /// Follows the same name and one-minute rules as ProcesarArchivoTerceros, but each record
        /// goes to InsertarInfoVencimientosDJAI.
        /// </summary>
        private static void ProcesarArchivoVencimiento(ref bool Procesado, ref bool Descartado, FileInfo Archivo, string ConnectionString)
        {
            long nroID;
            if (long.TryParse(Path.GetFileNameWithoutExtension(Archivo.FullName), out nroID))
            {
                //si el archivo se modifico hace mas de 1 min
                if (DateTime.Now - Archivo.LastWriteTime > TimeSpan.FromMinutes(1))
                {
                    ProcesoRETCargador.Lectura.ArchivoVencimiento archivoVencimiento = ProcesoRETCargador.Lectura.ArchivoVencimiento.LeerArchivoVencimiento(Archivo);
                    foreach (string[] dato in archivoVencimiento.Registros)
                    {
                        ProcesoRETCargador.Persistencia.getInstancia.InsertarInfoVencimientosDJAI(dato, Archivo, ConnectionString);
                    }
                    Procesado = true;
                }
            }
            else
            {
                Procesado = false;
                Descartado = true;
            }
        }
        /// <summary>
        /// The upper-cased name must start with a type letter followed by 16 characters of
        /// destination number. A name shorter than 17 characters makes Substring throw, and the
        /// caller's catch then moves the file to Errores.
        /// </summary>
        private static void ProcesarArchivoRet(ref bool Procesado, ref bool Descartado, FileInfo Archivo, string ConnectionString)
        {
            string tipoArchivo = Archivo.Name.ToUpper().Substring(0, 1);
            string numeroDestinacionFromFile = Archivo.Name.ToUpper().Substring(1, 16);
            if (Alpha.Util.Validation.isValidDestinacion(numeroDestinacionFromFile))
            {
                if (tipoArchivo == "C")
                {
                    ProcesoRETCargador.Lectura.CaratulaXML.getInstancia.ProcesarArchivo(Archivo.FullName, ConnectionString);
                    Procesado = true;
                }
                else if (tipoArchivo == "I")
                {
                    // Without its caratula the file stays in the folder for the next run.
                    Procesado = ProcesoRETCargador.Lectura.ItemXML.getInstancia.ProcesarArchivo(Archivo.FullName, ConnectionString);
                }
                else
                {
                    Descartado = true;
                }
            }
            else
            {
                Descartado = true;
            }
        }
    }
}
