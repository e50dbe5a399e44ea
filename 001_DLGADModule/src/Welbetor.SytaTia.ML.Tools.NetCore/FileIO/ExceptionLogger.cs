/*
 * Keeps one process-wide logger that writes every message to a new file of its own, under a
 * date-named folder in the log directory, and returns that file's path. A lock serializes the
 * writes made through the instance.
 */
using System;
using System.IO;

namespace Welbetor.SytaTia.ML.Tools.FileIO.NetCore
{
    public class ExceptionLogger
    {
        private static ExceptionLogger _instance = null;
        private Object _syncobj;
        private Translator _translator;
        private ExceptionLogger()
        {
            _syncobj = new object();
            _translator = new Translator();
        }

        /// <summary>
        /// The instance is created on the first call and then reused.
        /// </summary>
        public static ExceptionLogger GetInstance()
        {
            if (_instance == null)
            {
                _instance = new ExceptionLogger();
            }
            return _instance;
        }

        public string WriteLog(string sender, string msg)
        {
            string errorlog = "";
            lock (_syncobj)
            {
                // A fresh Guid name gives each call its own file, even though the file is opened
                // in append mode. Translator builds the folder name from the current date.
                string filename = WorkDirectoryConfig.GetSizCaLogDir() + Path.DirectorySeparatorChar + "ExceptionLogger_" + _translator.GetFileNameFromDate(DateTime.Now, "")
                    + Path.DirectorySeparatorChar + Guid.NewGuid().ToString() + ".txt";
                string dir = Path.GetDirectoryName(filename);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // Creating the folder happens outside the try, so a failure there propagates to
                // the caller. A failed write is only printed, and the path is still returned.
                try
                {
                    using (StreamWriter writer = new StreamWriter(filename, true))
                    {
                        writer.WriteLine(string.Format("{0}:{1}\t{2}", DateTime.Now.ToString(), sender, msg));
                    }

                }catch(Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }

                errorlog = filename;
            }
            return errorlog;
        }
    }
}
