/*
 * Writes log lines to the console and, when a file stream was opened, to that file as well. Each
 * public Log method passes a category to WriteLine. WriteLine turns byte array arguments into
 * UTF-8 strings, formats the message and prefixes it with "[category]". The factory methods attach
 * a stream only when a candidate file already exists.
 */
using System;
using System.IO;
using System.Text;

public sealed class FileLogger : LoggerBase 
{
    private FileStream fileStream;

    public FileLogger()
    {
    }

    public void LogDebug(string format, params object[] values)
    {
        // Debug lines are written only when the named environment variable has a non-empty value
        // or a file stream is open.
        if (((!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("divxsubs__0cdae2fb_9873_4635_ba42_38fdeb9a806b_2__" + "." + "DIVXSUBS"))) || (this.fileStream != null)))
        {
            this.WriteLine("Debug", format, values);
        }
    }        

    public void LogInfo( string format, params object[] values)
    {
        this.WriteLine("Information", format, values);
    }

    public void LogWarning(string format, params object[] values)
    {
        this.WriteLine("Warning", format, values);
    }

    private void WriteLine(string category, string format, object[] values)
    {
        if (values != null)
        {
            for (int i = 0; i < values.Length; i++)
            {
                // Byte arrays are replaced inside the caller's values array itself, so the caller
                // sees strings in those slots afterwards.
                byte[] bytes = values[i] as byte[];

                if (bytes != null)
                {
                    try
                    {
                        string converted = Encoding.UTF8.GetString(bytes);
                        values[i] = converted;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        string value = string.Format(format, values);
        string timedValue = string.Format("[{0}] {1}", category, value);

        if (this.fileStream != null)
        {
            try
            {
                // Each call wraps a new StreamWriter around the shared stream and flushes it.
                // Write errors are ignored, and the console line is still written.
                StreamWriter writer = new StreamWriter(this.fileStream);
                
                writer.WriteLine(timedValue);
                writer.Flush();
            }
            catch (Exception)
            {
            }
        }

        Console.WriteLine(timedValue);
    }

    private static FileStream CreateFileStreamWithFallback(string fileName)
    {
        if (!string.IsNullOrEmpty(fileName))
        {
            string extension = Path.GetExtension(fileName);

            // For "log.txt" the candidates are "log.txt", "log.txt.txt" and "log". The first one
            // that exists is opened with File.Create, which empties it.
            string[] fileNames = {fileName, fileName + extension, fileName.Substring(0, fileName.Length - extension.Length)};

            foreach (string givenFileName in fileNames)
            {
                try
                {
                    if (File.Exists(givenFileName))
                    {
                        return File.Create(givenFileName);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        return null;
    }

    public static FileLogger CreateForFile(string filePath)
    {
        return new FileLogger() { fileStream = CreateFileStreamWithFallback(filePath) };
    }

    public static FileLogger CreateOnDesktop()
    {
        return FileLogger.CreateForFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "divxsubs__bab333a8_ec93_4fda_9167_f090a506a263_2__"));
    }
}
