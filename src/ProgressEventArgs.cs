/*
 * Carries either a status message or a percentage from an external tool run, tagged with the
 * tool's name, such as Dsmux or MkvMerge.
 */
using System;

namespace MetaFoxGui
{
    //
    // Summary:
    //     Provides data for the ApplicationOutput events of the Process component.
    public class ProgressEventArgs : EventArgs
    {
        private int _progress;
        private string _curProcessName = string.Empty;
        private string _statusMessage = string.Empty;

        public ProgressEventArgs(string curProcessName, string statusMessage)
        {
            // A status event leaves Progress at 0.
            _curProcessName = curProcessName;
            _statusMessage = statusMessage;
        }

        public ProgressEventArgs(string curProcessName, int progress)
        {
            _curProcessName = curProcessName;
            // A progress event leaves StatusMessage empty, which lets subscribers tell the two
            // kinds apart.
            _progress = progress;
        }

        //
        // Summary:
        //     Gets the current progress of the application.
        public int Progress
        {
            get { return _progress; }
        }

        public string CurProcessName
        {
            get { return _curProcessName; }
        }

        public string StatusMessage
        {
            get { return _statusMessage; }
        }
    }
}
