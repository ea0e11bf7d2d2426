using System;

namespace MediaSmartUpdate
{
    /// <summary>
    /// The update status as the service reports it: the status code, the messages to show, and
    /// the percentage done (-1 when unknown).
    /// </summary>
    public class StatusEventArgs : EventArgs
    {
        public string status;
        public string[] messages;
        public int percentage;

        public StatusEventArgs(string status, string[] messages, int percentage)
        {
            this.status = status;
            this.messages = messages;
            this.percentage = percentage;
        }
    }

    public delegate void StatusEventHandler(object sender, StatusEventArgs e);
}
