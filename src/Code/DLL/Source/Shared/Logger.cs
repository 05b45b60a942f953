/*
 * Appends timestamped lines to a text log file, creating its directory and file up front.
 */
using System;

public class Logger
{
    private string mLogDir = string.Empty;
    private string mLogFileName = string.Empty;

    public Logger(string pLogDir, string pLogFileName)
    {
        mLogDir = pLogDir;
        mLogFileName = pLogFileName;

        // Creation errors are swallowed. The path is the directory and file name joined directly,
        // so pLogDir needs its own trailing separator.
        try
        {
            if (!System.IO.Directory.Exists(mLogDir))
            {
                System.IO.Directory.CreateDirectory(mLogDir);
            }

            if (!System.IO.File.Exists(mLogDir + mLogFileName))
            {
                System.IO.File.Create(mLogDir + mLogFileName).Close();
            }
        }
        catch (Exception)
        {
        }
    }

    public void _Write(string pLogEntry)
    {
        // When the file does not exist, the entry is dropped without notice.
        if (System.IO.File.Exists(mLogDir + mLogFileName))
        {
            System.IO.TextWriter tw = System.IO.File.AppendText(mLogDir + mLogFileName);
            tw.WriteLine("Datum: " + System.DateTime.Now + "    |  " + pLogEntry);
            tw.Flush();
            tw.Close();
        }
    }
}
