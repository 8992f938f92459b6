using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MetaFoxGui.Properties;

namespace MetaFoxGui
{
    /// <summary>
    /// The main window: shows the current file, the tool's status and its progress while the jobs
    /// run on a worker thread. The button stops the work, and closes the window once it has ended.
    /// </summary>
    public class Form2 : Form
    {
        /// <summary>
        /// Root names of the optical drives, which are never written to.
        /// </summary>
        public static List<string> DiscDrives = DriveInfo.GetDrives()
                                                         .Where(drive => drive.DriveType == DriveType.CDRom)
                                                         .Select(drive => drive.Name).ToList();

        private readonly FileOperations fileOperations = new FileOperations();
        private readonly Label fileLabel = new Label {Dock = DockStyle.Top};
        private readonly Label statusLabel = new Label {Dock = DockStyle.Top};
        private readonly ProgressBar progressBar = new ProgressBar {Dock = DockStyle.Top};
        private readonly Button button = new Button {Dock = DockStyle.Bottom, Text = "Stop"};
        private bool workEnded;

        public Form2(string[] args)
        {
            Text = "MetaFox";
            ClientSize = new Size(400, 100);
            Controls.AddRange(new Control[] {button, progressBar, statusLabel, fileLabel});

            button.Click += delegate
                {
                    if (workEnded)
                    {
                        Close();
                    }
                    else
                    {
                        ProcessShouldStop.Now = true;
                    }
                };

            Load += delegate
                {
                    new Thread(() =>
                        {
                            string status = Work(args, ShowOutput);
                            BeginInvoke((MethodInvoker) delegate
                                {
                                    statusLabel.Text = status;
                                    button.Text = "Close";
                                    workEnded = true;
                                });
                        }) {IsBackground = true}.Start();
                };
        }

        /// <summary>
        /// Events arrive on the worker thread; the sender is the job when one starts, else the tool.
        /// </summary>
        private void ShowOutput(object sender, ProgressEventArgs e)
        {
            BeginInvoke((MethodInvoker) delegate
                {
                    var job = sender as InputHandler;
                    if (job != null)
                    {
                        fileLabel.Text = fileOperations.fileNameEllipsis(job.InputFile.Name);
                    }
                    if (e.StatusMessage == String.Empty)
                    {
                        progressBar.Value = e.Progress;
                    }
                    else
                    {
                        statusLabel.Text = e.CurProcessName + ": " + e.StatusMessage.Trim();
                    }
                });
        }

        /// <summary>
        /// Turns the arguments into jobs and runs each job's tool chains until one succeeds. Returns
        /// the status to show at the end, naming the jobs whose chains all failed.
        /// </summary>
        internal static string Work(string[] args, EventHandler<ProgressEventArgs> output)
        {
            ProcessShouldStop.Now = false;
            var fileOperations = new FileOperations();
            InputHandler[] jobs = fileOperations.ArgumentProcessor(args);
            var failed = new List<string>();

            if (jobs.Length == 0)
            {
                return "Nothing to do.";
            }

            if (Settings.Default.Append)
            {
                jobs = new[] {fileOperations.AppendStreams(jobs)};
            }
            else if (Settings.Default.Mux)
            {
                jobs = Settings.Default.IFCmux
                           ? fileOperations.IntelligentFilenameChecker(jobs)
                           : new[] {fileOperations.AssembleStreams(jobs)};
            }

            foreach (InputHandler job in jobs)
            {
                if (ProcessShouldStop.Now)
                {
                    break;
                }

                output(job, new ProgressEventArgs(job.InputFile.Name, "Starting..."));
                MuxingRoutines routines = fileOperations.GetMethodRoutines(job);
                bool done = false;

                while (!done && !ProcessShouldStop.Now && routines.MoveNext())
                {
                    done = RunChain(job, routines.Current, output) == 0;
                }

                if (!done && !ProcessShouldStop.Now)
                {
                    failed.Add(job.InputFile.Name);
                }
                DeleteTempDir(job.Paths.GetTempDir());
            }

            if (ProcessShouldStop.Now)
            {
                return "Stopped.";
            }

            return failed.Count == 0 ? "Done." : "Failed: " + string.Join(", ", failed);
        }

        /// <summary>
        /// Runs one chain in a fresh temp directory: every step but the last writes there. A step
        /// without a tool in this program fails the chain.
        /// </summary>
        private static int RunChain(InputHandler job, string[] chain, EventHandler<ProgressEventArgs> output)
        {
            string tempDir = job.Paths.GetTempDir();
            DeleteTempDir(tempDir);
            Directory.CreateDirectory(tempDir);

            for (int i = 0; i < chain.Length && !ProcessShouldStop.Now; i++)
            {
                ApplicationBase tool;
                job.OutputDir = i == chain.Length - 1 ? job.Paths.GetFinalDirectory() : tempDir;

                switch (chain[i])
                {
                    case "DS":
                        tool = new DSmux(job);
                        break;
                    case "MMG":
                        tool = new MKVMerge(job, i > 0);
                        break;
                    default:
                        return -1;
                }

                tool.ApplicationOutput += output;
                try
                {
                    if (tool.Start() != 0)
                    {
                        return -1;
                    }
                }
                catch (Exception)
                {
                    return -1;
                }
            }

            return 0;
        }

        private static void DeleteTempDir(string tempDir)
        {
            if (Directory.Exists(tempDir))
            {
                Directory.Delete(tempDir, true);
            }
        }
    }
}
