using System;
using System.Diagnostics;
using System.IO;

namespace MetaFoxGui
{
    /// <summary>
    /// Wraps one external tool that runs hidden with redirected output, so subclasses can parse its
    /// progress lines.
    /// </summary>
    internal abstract class ApplicationBase
    {
        protected Process process;

        public ApplicationBase(string processFileName)
        {
            process = new Process();
            process.StartInfo.FileName = processFileName;
            // Redirecting the streams requires UseShellExecute to be false.
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = false;
            process.StartInfo.CreateNoWindow = true;
        }

        public event EventHandler<ProgressEventArgs> ApplicationOutput;

        //
        // Summary:
        //     Raises the ApplicationOutput event.
        //
        // Parameters:
        //   e:
        //     Provides data for the ApplicationOutput event.
        protected virtual void OnApplicationOutput(ProgressEventArgs e)
        {
            // Raised on the worker thread that reads the tool's output, so handlers updating the
            // UI have to marshal.
            if (ApplicationOutput != null)
            {
                ApplicationOutput(this, e);
            }
        }

        //
        // Summary:
        //     deletes the given file
        protected void DeleteFile(string outputFile)
        {
            // Best effort: a file that is locked or missing leaves the run's result unchanged.
            try
            {
                if (File.Exists(outputFile))
                {
                    File.Delete(outputFile);
                }
            }
            catch (Exception)
            {
                //silent catch
            }
        }

        /// <summary>
        /// Returns the tool's exit code, 0 when stopped by the user, or -1 on an exception.
        /// </summary>
        public abstract int Start();

        /// <summary>
        /// The exit code of the tool's last run, or -1 when no run has ended, as when it failed to
        /// start.
        /// </summary>
        protected int ExitCode
        {
            get
            {
                try
                {
                    return process.ExitCode;
                }
                catch (InvalidOperationException)
                {
                    return -1;
                }
            }
        }

        protected void Close()
        {
            if (process != null)
            {
                process.Close();
            }
        }
    }
}
