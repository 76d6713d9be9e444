using System;
using PRIVIVAN.AlbeRix.Logging;

namespace PRIVIVAN.AlbeRix.Platform
{
    /// <summary>
    /// The operating system, processor and memory figures of the machine, read when created
    /// and again on Refresh.
    /// </summary>
    public class SystemInfo
    {
        public string OperatingSystem { get; set; }
        public bool Is64BitOperatingSystem { get; set; }
        public bool Is64BitProcess { get; set; }
        public int ProcessorCount { get; set; }
        public string Processor { get; set; }
        public long WorkingSet { get; set; }
        public long ManagedMemory { get; set; }
        public string RuntimeVersion { get; set; }

        public SystemInfo()
        {
            Refresh();
        }

        public virtual void Refresh()
        {
            OperatingSystem = Environment.OSVersion.VersionString;
            Is64BitOperatingSystem = Environment.Is64BitOperatingSystem;
            Is64BitProcess = Environment.Is64BitProcess;
            ProcessorCount = Environment.ProcessorCount;
            Processor = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "";
            WorkingSet = Environment.WorkingSet;
            ManagedMemory = GC.GetTotalMemory(false);
            RuntimeVersion = Environment.Version.ToString();
        }

        /// <summary>
        /// Writes the figures to log at Info level, reading them again first when refresh is true.
        /// </summary>
        public void LogInfo(PRIVIVANLog log, bool refresh)
        {
            if (refresh)
                Refresh();

            log.Info("OS: " + OperatingSystem + (Is64BitOperatingSystem ? " (64 bit)" : " (32 bit)"));
            log.Info("Runtime: " + RuntimeVersion + (Is64BitProcess ? " (64 bit process)" : " (32 bit process)"));
            log.Info("CPU: " + ProcessorCount + " processors " + Processor);
            log.Info("Memory: working set " + (WorkingSet / 1024) + " KB, managed " + (ManagedMemory / 1024) + " KB");
        }
    }
}
