/*
 * Coordinates analyzer processes and a single repelling process on one machine through files under
 * AppData. Each analyzer keeps an exclusively opened file in the lock folder, named after its PID,
 * and a repelling process keeps one repeller file open. A file that can be deleted belongs to a
 * process that has exited; a file that refuses deletion is still held. AnalyzerInit registers the
 * caller and reports whether a repeller is active. RepelAnalyzers takes the repeller file only
 * when no analyzer holds a lock. StopRepellingAnalyzers lets analyzers start again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace WeltaDor.Tools
{
    /// <summary>
    /// A text based Process Interlocking System. Use text files to exchange lock possessions
    /// Prevent opening of too many analzyer at once. and only one process can Repel
    /// 
    /// Create under %AppData%/.PlexArreayHT/.ProcessLock
    /// </summary>
    public static class ProcessInterlockControl
    {
        /// <summary>
        /// a directory where lock files are stored
        /// </summary>
        private static string LockDir => _appFolder.Value + ".ProcessLock\\";

        /// <summary>
        /// If a repeller exists in lock dir under this path, then a instance of Repeller process is running
        /// If anyanalzer is ran, the init procedure should force init
        /// </summary>
        private static string RepellerURL => _appFolder.Value + ".RepellingAnalyzers";

        /// <summary>
        /// Register Analyzer process so that (a) one process can only start a few process
        /// 
        /// Callinging this function holds a lock indicating there is an existing analzyer & this process did not intensed to repel analyzer. If this is invoked
        /// after repellion the return value will indicate whether process starting can be successful
        /// </summary>
        /// <returns>
        /// indicating an existing RepelProcess, indicating of such process aborted, lock holding failed 
        /// </returns>
        public static bool AnalyzerInit()
        {
            // The PID lock file is created once per process and held open until exit, even when
            // this method returns false. The process therefore stays listed as running.
            string PID = Process.GetCurrentProcess().Id + "";
            string lockPath = LockDir + PID;

            if (analyzerLockFile == null)
            {
                // File.Create opens the file without sharing, so other processes cannot delete it
                // while this stream is open. That refusal is how they tell this analyzer is alive.
                analyzerLockFile = File.Create(lockPath);
                //Free Lock and delelelete mem lock file
                AppDomain.CurrentDomain.ProcessExit += (s, e) =>
              {
                  analyzerLockFile.Close();
                  analyzerLockFile.Dispose();
                  try { File.Delete(lockPath); } catch{ }
              };
            }

            try
            {
                // If the repeller file can be deleted, its owner has closed it and start-up may
                // continue. If deletion is refused, a running repeller holds it and the result is
                // false.
                if (File.Exists(RepellerURL))
                {
                    try
                    {
                        File.Delete(RepellerURL);
                        return true;
                    }
                    catch { return false; }
                }
                else
                {
                    return true;
                }
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// List of all analyzers currently running
        /// </summary>
        /// <returns>List of pid of analzyers</returns>
        public static List<int> RunningAnalyzers()
        {

            List<int> aliveProcessPID = new();

            // Deleting serves as the liveness test and also clears stale lock files left by exited
            // processes. Each file that resists deletion yields a PID, taken from the trailing
            // digits of its name. The caller's own lock file is reported too, if held.
            foreach (string aprocess in Directory.GetFiles(LockDir))
            {
                try
                {
                    File.Delete(aprocess);
                }
                catch (IOException)
                {
                    aliveProcessPID.Add(int.Parse(getPidStr.Match(aprocess).Value));
                }
            }

            return aliveProcessPID;
        }

        /// <summary>
        /// Matches the run of digits at the end of a path. Lock files are named by PID alone, so
        /// this yields the whole id.
        /// </summary>
        static Regex getPidStr = new Regex("[0-9]+$");


        static FileStream? analyzerLockFile = null;
        static FileStream? repeller = null;

        /// <summary>
        /// Call to Repel All Analzyers, If Repel is already being called, error will be returned
        /// </summary>
        /// <returns></returns>
        public static bool RepelAnalyzers(out List<int> analyzerPIDs)
        {
            // Each process can hold at most one repeller file.
            if (repeller != null)
            {
                throw new InvalidOperationException("This process is alrdeady repelling analyzers");
            }

            analyzerPIDs = new List<int>();
            #region Blocking Issue with repelling other repellers
            try
            {
                // An old repeller file left by an exited process deletes and is replaced. One
                // still held by another repeller throws. That InvalidOperationException is not an
                // IOException, so the outer catch lets it pass unwrapped.
                if (File.Exists(RepellerURL))
                {
                    try
                    {
                        File.Delete(RepellerURL);
                    }
                    catch
                    {
                        throw new InvalidOperationException("Another Process is Already Repelling Analyzers");
                    }
                }
                repeller = File.Create(RepellerURL);
            }
            catch (IOException ex)
            {
                throw new InvalidOperationException("Failed in creating repeller lock file", ex);
            }
            #endregion


            try
            {
                // Same delete-or-collect sweep as RunningAnalyzers. The repeller file sits in the
                // parent folder, so this sweep never touches it.
                foreach (string aprocess in Directory.GetFiles(LockDir))
                {
                    try
                    {
                        File.Delete(aprocess);
                    }
                    catch (IOException)
                    {
                        analyzerPIDs.Add(int.Parse(getPidStr.Match(aprocess).Value));
                    }
                }
                if (analyzerPIDs.Count > 0)
                {
                    return false;
                }

                return true;
            }
            finally
            {
                // If any analyzer is still alive, the repeller file is released again, so a failed
                // attempt leaves no lock behind. On success it stays held until
                // StopRepellingAnalyzers.
                if (analyzerPIDs.Count > 0)
                {
                    repeller?.Close();
                    repeller?.Dispose();
                    repeller = null;
                }

            }
        }


        public static void StopRepellingAnalyzers()
        {
            // Closing the stream lets the next AnalyzerInit delete the repeller file and continue.
            // The file itself stays in place until then.
            repeller?.Close();
            repeller?.Dispose();
            repeller = null;
        }






        /// <summary>
        /// On first use, creates the application folder and its lock subfolder, then returns the
        /// application folder with a trailing separator. Lazy's default mode runs this only once,
        /// even with concurrent first callers.
        /// </summary>
        private static Lazy<string> _appFolder = new Lazy<string>(() =>
        {
            string appdat = Environment.GetEnvironmentVariable("AppData");
            if (!Directory.Exists(appdat + "\\PlexArrayHT"))
            {
                Directory.CreateDirectory(appdat + "\\PlexArrayHT");
            }

            if (!Directory.Exists(appdat + "\\PlexArrayHT\\.ProcessLock"))
            {
                Directory.CreateDirectory(appdat + "\\PlexArrayHT\\.ProcessLock");
            }
            return appdat + "\\PlexArrayHT\\";

        });

    }


}
