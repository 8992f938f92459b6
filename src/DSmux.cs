/*
 * Muxes one input into a Matroska file with dsmux.exe and reports status and progress through
 * ApplicationOutput while it reads the tool's output line by line. Start launches the tool and
 * arms a one-shot timer. The timer calls CheckDSfreeze, which kills the tool and sets timeOutKill
 * when the output file is still empty, so Start then reports 2. The finally block always disposes
 * the timer, deletes the output when the exit code is not 0 or a stop was requested, and closes
 * the process.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace MetaFoxGui
{
    internal class DSmux : ApplicationBase
    {
        private InputHandler IH;
        private bool timeOutKill;

        public DSmux(InputHandler IH)
            : base(Application.StartupPath + @"\Sources\dsmux.exe")
        {
            this.IH = IH;
            timeOutKill = false;
        }

        /// <summary>
        /// Timer callback: 7 s after start, an empty output file is taken as a hung mux, so the tool
        /// is killed and Start returns 2.
        /// </summary>
        public void CheckDSfreeze(Object IH)
        {
            try
            {
                // OutputFile comes back wrapped in quotes, so they are stripped before the size
                // check. A missing file makes FileInfo.Length throw, which the empty catch
                // swallows, so only an existing empty file counts as a hang.
                if (!ProcessShouldStop.Now &&
                    new FileInfo(((InputHandler) IH).OutputFile.Replace("\"", "")).Length <= 0)
                {
                    timeOutKill = true;
                    OnApplicationOutput(new ProgressEventArgs("Dsmux", "         Mux Failed"));
                    process.Kill();
                }
            }
            catch (Exception)
            {
            }
        }

        public override int Start()
        {
            System.Threading.Timer t = null;
            try
            {
                // Assigning goes through the OutputFile setter, which may add a _MetaFox suffix
                // when that path already exists; the getter then returns it quoted for the command
                // line.
                IH.OutputFile = IH.OutputDir + @"\" + IH.FileNameWoExt + ".mkv";

                process.StartInfo.Arguments = " " +
                                              IH.OutputFile +
                                              " \"" + IH.FileName + "\"";

                process.Start();
                // Due in 7000 ms with a period of -1, so the check runs once.
                t = new System.Threading.Timer(CheckDSfreeze, IH, 7000, -1);

                OnApplicationOutput(new ProgressEventArgs("Dsmux", "Initializing..."));

                String line;
                OnApplicationOutput(new ProgressEventArgs("Dsmux", "Processing..."));
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    if (line.Contains("Muxing..."))
                    {
                        try
                        {
                            // For a line like "Muxing... 45%" the second token is 45. The token
                            // "done." maps to 100, and an empty token, from doubled spaces, maps
                            // to 0. A token that fails to convert raises no progress event.
                            var percent = line.Split(new[] {' ', '%'});
                            string prog;

                            if (percent[1].Contains("done."))
                            {
                                prog = "100";
                            }
                            else if (percent[1] == String.Empty)
                            {
                                prog = "0";
                            }
                            else
                            {
                                prog = percent[1];
                            }

                            OnApplicationOutput(new ProgressEventArgs("Dsmux", Convert.ToInt32(prog)));
                        }
                        catch (Exception)
                        {
                        }
                    }

                    if (ProcessShouldStop.Now)
                    {
                        process.Kill();
                        process.WaitForExit();
                        return 0;
                    }
                }
                process.WaitForExit();

                t.Dispose();
                if (timeOutKill)
                {
                    return 2;
                }

                return process.ExitCode;
            }
            catch (Exception)
            {
                return -1;
            }
            finally
            {
                if (t != null)
                {
                    t.Dispose();
                }
                // ExitCode reads -1 when the process never ran, so a failed start also removes the
                // output. Close must come after this check because ExitCode reads from the
                // process.
                if (ExitCode != 0 || ProcessShouldStop.Now)
                {
                    DeleteFile(IH.OutputFile.Replace("\"", String.Empty));
                }
                Close();
            }
        }
    }
}
