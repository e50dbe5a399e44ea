/*
 * Builds file names from a date and time, optionally with a GUID, by making the culture's short
 * date string usable in a file name.
 */
using System;
using System.Linq;
using System.IO;

namespace Welbetor.SytaTia.ML.Tools.FileIO.NetCore
{
    public class Translator
    {
        public Translator()
        {
        }

        /// <summary>
        /// Appends the 24-hour time as two-digit fields, so 9:05:07 gives "_09_05_07" before the
        /// extension.
        /// </summary>
        public string GetFileNameFromDateTime(DateTime time, string extension)
        {
            return this.ReplaceToUseFileName(time.ToShortDateString()) + "_" + time.Hour.ToString("d2") + "_" + time.Minute.ToString("d2") + "_" + time.Second.ToString("d2") + extension;
        }


        public  string GetFileNameFromDate(DateTime time, string extension)
        {
            return this.ReplaceToUseFileName(time.ToShortDateString()) + extension;
        }


        public string GetFileNameFromDateTime(DateTime time , Guid guid, string extension )
        {
            return this.ReplaceToUseFileName(time.ToShortDateString()) + "_" + time.Hour.ToString("d2") + "_" + time.Minute.ToString("d2") + "_" + time.Second.ToString("d2") + "_" + guid.ToString() + extension;
        }

        /// <summary>
        /// Each character listed by Path.GetInvalidFileNameChars that appears in the input, such as
        /// '/' in a short date, becomes '_'. Spaces are then removed.
        /// </summary>
        public string ReplaceToUseFileName(string fileName)
        {
            var replaced = fileName;
            var invalidChars = Path.GetInvalidFileNameChars().Where(x=>fileName.Contains(x));
            if (invalidChars.Any())
            {
                foreach (var invalidChar in invalidChars)
                {
                    replaced = replaced.Replace(invalidChar, '_');
                }
            }
            replaced = replaced.Replace(" ", "");
            return replaced;
        }
    }
}
