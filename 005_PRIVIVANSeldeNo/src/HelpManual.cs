/*
 * Describes one help document and opens it. When the platform reports a program registered for
 * .pdf files, it opens the document there; otherwise it hands the file to the shell. Open builds
 * that program's command line from Location and an optional named destination. Any failure is
 * logged rather than thrown.
 */
using System;
using System.Diagnostics;
using PRIVIVAN.AlbeRix.Logging;

namespace PRIVIVAN.SeldeNo
{
    public class HelpManual
    {
        public string Name { get; }
        public string Description { get; }
        public string Location { get; }
        public Type ControllerType { get; }

        public HelpManual(string name, string description, string location, Type controllerType)
        {
            Name = name;
            Description = description;
            Location = location;
            ControllerType = controllerType;
        }

        public void Open(string namedDestination = "")
        {
            try
            {
                // An empty or null path means no program was found for .pdf files.
                string path = SeldelioApp.Instance.Platform.GetPathForFileType(".pdf");
                if (string.IsNullOrEmpty(path))
                {
                    // Without a viewer path, the named destination is not passed on.
                    Process.Start(this.Location);
                }
                else
                {
                    using (Process process = new Process())
                    {
                        if (string.IsNullOrEmpty(namedDestination))
                        {
                            process.StartInfo.Arguments = '\"' + this.Location + '\"';
                        }
                        else
                        {
                            // Quotes are stripped so the destination cannot end the quoted
                            // nameddest argument early.
                            string destination = namedDestination.Replace("\"", "");
                            process.StartInfo.Arguments = $@"/n /A ""nameddest={destination}"" " + '\"' + this.Location + '\"';
                        }
                        process.StartInfo.FileName = path;
                        process.Start();                    
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the platform lookup or the process start end here, and the caller
                // gets no exception.
                Log.AppLog.ErrorException("Failed to open help file. Location = " + this.Location.ToLower() + " namedDestination = " + namedDestination, ex);
            }

        }
    }
}
