using System;
using System.Globalization;
using System.IO;

namespace VS_WebFramework
{
    public class WELRETROWebServices
    {
        /// <summary>
        /// Appends the text to the debug log, DebugLog.txt in the program's own folder, or
        /// replaces the file with it when append is false.
        /// </summary>
        public void CreateDebugFiles(string text, bool append)
        {
            string filename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DebugLog.txt");
            if (append)
                File.AppendAllText(filename, text);
            else
                File.WriteAllText(filename, text);
        }

        /// <summary>
        /// The current local time as a timestamp literal the database takes.
        /// </summary>
        public string GetDateTimeCompatibletoISQL()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
