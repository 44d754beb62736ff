/*
 * Exports one spool or sub-spool as an isometric: writes its elements to a PCF file in the
 * configured PCF folder, then runs the configured executable on that file with the project's
 * IsoConfig.xml and the output folder. The item's ExportStatus moves to Exporting, then to Success
 * or Error, and the boolean result follows it. An object of any other type returns false and no
 * status is changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace SOLRONIX
{
    public class P3DExporter
    {
        public bool StartP3D(object spool, ExportViewModel viewModel)
        {
            var elements = new List<Autodesk.Revit.DB.Element>();
            string pcfFileName = null;

            // Both branches collect the elements, build the file name from Name and mark the item;
            // a Name of "A/1" gives "A_1.pcf".
            if (spool is SpoolElement spoolEle)
            {
                elements = spoolEle.Elements.Cast<Autodesk.Revit.DB.Element>().ToList();
                pcfFileName = SanitizeFileName(spoolEle.Name + ".pcf");
                spoolEle.ExportStatus = ExportStatus.Exporting;
            }
            else if (spool is SubSpoolElement subEle)
            {
                elements = subEle.Elements.Cast<Autodesk.Revit.DB.Element>().ToList();
                pcfFileName = SanitizeFileName(subEle.Name + ".pcf");
                subEle.ExportStatus = ExportStatus.Exporting;
            }
            else return false; // falls kein gültiges Objekt übergeben wurde

            // PCF-Pfad zusammensetzen
            string pcfFilePath = Path.Combine(ConfigManager.Iso.PcfOutputFolder, pcfFileName);

            // PCF für das Spool erzeugen
            var result = PCF_Builder.BuildPCF(elements, pcfFilePath, false);

            // Only the Error result stops the export; every other result goes on to run the
            // generator.
            if(result == PCF_Builder.ParsingErrorType.Error)
            {
                if (spool is SpoolElement sp) sp.ExportStatus = ExportStatus.Error;
                else if (spool is SubSpoolElement ssp) ssp.ExportStatus = ExportStatus.Error;
                return false;
            }

            // P3D Commandozeile zusammenstellen
            string exePath = ConfigManager.Iso.ExePath;
            string regRoot = ConfigManager.Iso.RegRoot;
            // Resolves to ProjectFolder\Isometric\<ProjectTemplate>\IsoConfig.xml.
            string configPath = Path.Combine(ConfigManager.Iso.ProjectFolder, "Isometric", ConfigManager.Iso.ProjectTemplate, "IsoConfig.xml");
            string isoFolder = ConfigManager.Iso.IsoOutputFolder;

            // Aufruf des Isometrie-Generators
            try
            {
                using (var process = new Process())
                {
                    process.StartInfo.FileName = exePath;
                    // The paths are quoted so that spaces survive argument splitting, while
                    // RegRoot is appended without quotes.
                    process.StartInfo.Arguments = $"/config:\"{configPath}\" \"{pcfFilePath}\" \"{isoFolder}\" {regRoot}";
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    // UseShellExecute must be false for the output streams to be redirected;
                    // CreateNoWindow hides the console.
                    process.StartInfo.CreateNoWindow = true;

                    process.Start();

                    // Fehlerausgabe parallel lesen, sonst blockieren sich beide Prozesse bei vollem Puffer
                    var errorTask = process.StandardError.ReadToEndAsync();
                    string output = process.StandardOutput.ReadToEnd();
                    // Result blocks until the process closes stderr, after stdout has already been
                    // read to its end.
                    string error = errorTask.Result;
                    process.WaitForExit();

                    // Any text on stderr counts as failure; the exit code plays no part, and
                    // stdout is read but not used.
                    if (!string.IsNullOrEmpty(error))
                    {
                        // Fehlerhafte Ausgabe
                        if (spool is SpoolElement sp)
                            sp.ExportStatus = ExportStatus.Error;

                        else if (spool is SubSpoolElement ssp)
                            ssp.ExportStatus = ExportStatus.Error;

                        return false;
                    }

                    else
                    {
                        // Erfolgreiche Ausgabe
                        if (spool is SpoolElement sp)
                            sp.ExportStatus = ExportStatus.Success;

                        else if (spool is SubSpoolElement ssp)
                            ssp.ExportStatus = ExportStatus.Success;
                    }
                }

            }
            catch (Exception)
            { 
                // PnPIso.exe konnte nicht gestartet werden
                if (spool is SpoolElement sp) sp.ExportStatus = ExportStatus.Error;
                else if (spool is SubSpoolElement ssp) ssp.ExportStatus = ExportStatus.Error;
                // Failures to start the process and errors while reading its output end here; the
                // exception is discarded and the item is marked Error.
                return false;
            }


            return true;
        }

        // Hilfsmethode zum Entfernen unzulässiger Zeichen aus Dateinamen
        private static string SanitizeFileName(string fileName)
        {
            // Each character in the platform's invalid file-name set becomes an underscore; the
            // set is escaped so that a character such as '\' is matched literally inside the regex
            // class.
            string invalidChars = new string(Path.GetInvalidFileNameChars());
            string invalidRegex = $"[{Regex.Escape(invalidChars)}]";
            return Regex.Replace(fileName, invalidRegex, "_"); // unzulässige Zeichen werden durch "_" ersetzt
        }
    }
}
