using System;
using Microsoft.HomeServer.SDK.Interop.v1;

namespace HPMediaSmartServer
{
    /// <summary>
    /// A notification posted on the home server under a fixed ID. Add posts it, Repost posts its
    /// current Severity, Header and Message again, Remove withdraws it; after Remove, Repost does
    /// nothing until Add is called again.
    /// </summary>
    public class WHSNotification
    {
        private string id;
        private string helpFile;
        private string helpLink;
        private string helpText;
        private WHSInfoClass whs;

        public WHS_Notification_Severity Severity;
        public string Header;
        public string Message;

        public WHSNotification(string id, string header, string message, WHS_Notification_Severity severity)
            : this(id, header, message, severity, null, null, null)
        {
        }

        public WHSNotification(string id, string header, string message, WHS_Notification_Severity severity,
            string helpFile, string helpLink, string helpText)
        {
            this.id = id;
            this.Header = header;
            this.Message = message;
            this.Severity = severity;
            this.helpFile = helpFile;
            this.helpLink = helpLink;
            this.helpText = helpText;
        }

        public void Add(WHSInfoClass whs)
        {
            this.whs = whs;
            whs.AddNotification(id, Severity, Header, Message, helpFile, helpLink, helpText);
        }

        public void Repost()
        {
            if (whs != null)
            {
                whs.RemoveNotification(id);
                whs.AddNotification(id, Severity, Header, Message, helpFile, helpLink, helpText);
            }
        }

        public void Remove()
        {
            if (whs != null)
            {
                whs.RemoveNotification(id);
                whs = null;
            }
        }
    }
}
