/*
 * Defines the setup assistant's steps. Each step pairs a registry flag with an optional Check and
 * a DoConfigure action. IsComplete reads the flag first and only then runs Check, and any
 * exception from Check counts as not complete. Configure writes the flag only when DoConfigure
 * returns true. Steps that open console pages need the services object. HPUpdate and WebShare
 * override ConfigureEnabled because they can act without it. Every AddIns step shares one static
 * diagnostic.
 */
using System;
using System.Drawing;
using Microsoft.HomeServer.Extensibility;
using Microsoft.HomeServer.HomeServerConsoleTab.HP;
using Microsoft.HomeServer.HomeServerConsoleTab.HP.Properties;
using HPConfiguration;
using HPMediaSmartServer;
using MediaSmartUpdate;

namespace HPAssistant
{
    /// <summary>
    /// What the steps share: a step is complete once its flag under KeyNames.REG_HPMSS_ASSISTANT is
    /// set, or once what it checks holds. Configure runs the step's action and sets the flag.
    /// </summary>
    public abstract class AssistantStep : IAssistantStep
    {
        protected IConsoleServices services;
        private string flag;
        private string title, text, helpLink, configureLabel;
        private Image icon;

        protected AssistantStep(IConsoleServices services, string flag, string title, string text,
            Image icon, string helpLink, string configureLabel)
        {
            this.services = services;
            this.flag = flag;
            this.title = title;
            this.text = text;
            this.icon = icon;
            this.helpLink = helpLink;
            this.configureLabel = configureLabel;
        }

        public string Title { get { return title; } }
        public string Text { get { return text; } }
        public Image Icon { get { return icon; } }
        /// <summary>
        /// Example: the title "Software updates" gives "Tell me more about software updates".
        /// </summary>
        public string HelpString { get { return "Tell me more about " + title.ToLower(); } }
        public string HelpFile { get { return Resources.TabHelpFileName; } }
        public string HelpLink { get { return helpLink; } }
        public string ConfigureLabel { get { return configureLabel; } }
        /// <summary>
        /// UserAccounts is the only step here that returns false.
        /// </summary>
        public virtual bool CanConfigure { get { return true; } }

        /// <summary>Most actions are the console's: without it there is nothing to run.</summary>
        public virtual bool ConfigureEnabled { get { return services != null; } }

        /// <summary>
        /// Nothing is cached: every read goes to the registry and may run Check again, and
        /// StatusText reads this too.
        /// </summary>
        public bool IsComplete
        {
            get
            {
                // Once the flag is set, Check is never run again, so the step stays complete even
                // if what Check tests no longer holds.
                if (RegistryHelper.GetBoolValue(KeyNames.REG_HPMSS_ASSISTANT, flag, false))
                    return true;
                try
                {
                    return Check();
                }
                catch (Exception ex)
                {
                    new HpAppLog("Setup Assistant").Warn(ex.Message, ex);
                    // A failing Check, such as an unreadable ini file or a missing registry key,
                    // is logged as a warning and shown as not complete rather than thrown to the
                    // UI.
                    return false;
                }
            }
        }

        public string StatusText
        {
            // An incomplete step gives null, not an empty string.
            get { return IsComplete ? "This task is complete." : null; }
        }

        public bool Configure()
        {
            // When the action reports false, the flag is left as it was.
            if (!DoConfigure())
                return false;
            RegistryHelper.SetBoolValue(KeyNames.REG_HPMSS_ASSISTANT, flag, true);
            return true;
        }

        /// <summary>
        /// Steps that keep this default (PVConnect, LearnMore) become complete only through the
        /// flag that Configure writes.
        /// </summary>
        protected virtual bool Check() { return false; }

        protected abstract bool DoConfigure();

        protected static string ServerUrl(string rest)
        {
            return "http://" + System.Net.Dns.GetHostName() + rest;
        }
    }

    public class HPUpdate : AssistantStep
    {
        public HPUpdate(IConsoleServices svc)
            : base(svc, KeyNames.REG_HPUPDATE, "Software updates",
                "Check for updates to your server's software now, and choose how it keeps up to date.",
                Resources.hp_software_updates, "assistant_update.htm", "Check for updates") { }

        /// <summary>
        /// The update check does not use services, so the step stays usable without the console.
        /// </summary>
        public override bool ConfigureEnabled { get { return true; } }

        protected override bool DoConfigure()
        {
            new MediaSmartUpdater(false).CheckForSoftwareUpdate(new URLs().MSU_FORCE_UPDATE_CHECK);
            // Returns true whatever the check finds, so the flag is set after any run.
            return true;
        }
    }

    public class UserAccounts : AssistantStep
    {
        public UserAccounts(IConsoleServices svc)
            : base(svc, KeyNames.REG_USERACCOUNTS, "User accounts",
                "Add an account for each person who uses the server, on the console's User Accounts tab.",
                Resources.Assistant, "assistant_users.htm", "Add users") { }

        /// <summary>
        /// With no action of its own, this step can only be completed by Check finding at least one
        /// user account.
        /// </summary>
        public override bool CanConfigure { get { return false; } }

        protected override bool Check() { return WHSUser.WHSUsers().Length > 0; }

        /// <summary>
        /// Returning false means Configure never sets REG_USERACCOUNTS.
        /// </summary>
        protected override bool DoConfigure() { return false; }
    }

    public class RemoteAccess : AssistantStep
    {
        public RemoteAccess(IConsoleServices svc)
            : base(svc, KeyNames.REG_REMOTE, "Remote access",
                "Give your server a web address so that you can reach it from anywhere.",
                Resources.RemoteAccess, "assistant_remote.htm", "Configure") { }

        protected override bool Check()
        {
            // A missing domain URL value reads as the empty default, so the step is complete only
            // once a non-empty address is stored.
            return RegistryHelper.GetStringValue(KeyNames.REG_WHSWEBSITEMGR, KeyNames.REG_DOMAINURL, string.Empty).Length > 0;
        }

        protected override bool DoConfigure()
        {
            // Uses services. The base ConfigureEnabled is false when services is null, which
            // guards this call.
            HPTabItemRA.OpenRemoteAccessSettings(services);
            return true;
        }
    }

    public class WebShare : AssistantStep
    {
        public WebShare(IConsoleServices svc)
            : base(svc, KeyNames.REG_WEBSHARE, "Web share",
                "Set up how web share sends e-mail to the friends you share photos and files with.",
                Resources.sharesite, "assistant_webshare.htm", "Configure") { }

        /// <summary>
        /// DoConfigure has a fallback that needs no console, so the step stays enabled without
        /// services.
        /// </summary>
        public override bool ConfigureEnabled { get { return true; } }

        protected override bool Check()
        {
            IniFile ini = new IniFile();
            ini.WorkingSection = Sections.EMAIL;
            ini.Load();
            string type = ini.GetString(KeyNames.EMAIL_TYPE);
            // A missing type, an empty type or EMAIL_NONE all count as not configured.
            return !string.IsNullOrEmpty(type) && type != KeyNames.EMAIL_NONE;
        }

        protected override bool DoConfigure()
        {
            // With the console, opens the web share settings page. Without it, shows the e-mail
            // dialog modally.
            if (services != null)
                services.OpenSettings(Microsoft.HomeServer.HomeServerConsoleTab.HPWebshare.HomeServerSettingsExtender.GUID);
            else
                new Microsoft.HomeServer.HomeServerConsoleTab.HPWebshare.WebshareEmailWizard().ShowDialog();
            // True even when the user cancels the dialog, so the flag is set either way.
            return true;
        }
    }

    public class AddIns : AssistantStep
    {
        /// <summary>
        /// Static and created only once per process by the first AddIns constructor. Diagnostic is
        /// null until that first step exists.
        /// </summary>
        private static Diagnostics.AddIns diagnostic;

        /// <summary>Made by the first AddIns step; the add-ins tile reads it too.</summary>
        public static Diagnostics.AddIns Diagnostic
        {
            get { return diagnostic; }
        }

        public AddIns(IConsoleServices svc)
            : base(svc, KeyNames.REG_ADDINS, "Add-ins",
                "Install the add-ins that came with your server to add features to it.",
                Resources.AddIns, "assistant_addins.htm", "Add-ins")
        {
            if (diagnostic == null)
                diagnostic = new Diagnostics.AddIns();
        }

        /// <summary>
        /// Complete when the diagnostic counts one or more installed add-ins.
        /// </summary>
        protected override bool Check() { return diagnostic.Installed > 0; }

        protected override bool DoConfigure()
        {
            // Opens a console settings page by its fixed GUID. Needs services, which the base
            // ConfigureEnabled requires.
            services.OpenSettings(new Guid("{f9979845-1b26-445b-955c-bc8d6b2280fa}"));
            return true;
        }
    }

    public class PVConnect : AssistantStep
    {
        public PVConnect(IConsoleServices svc)
            : base(svc, KeyNames.REG_PVSHARING, "Media streaming",
                "Turn on the media server so that players on your network can stream your music, photos and videos.",
                Resources.earphones, "assistant_media.htm", "Configure") { }

        protected override bool DoConfigure()
        {
            // Opens the page served on port 9000 of this host. With no Check override, the step is
            // complete only once this has run.
            services.OpenUrl(ServerUrl(":9000/"));
            return true;
        }
    }

    public class MediaStreaming : AssistantStep
    {
        /// <summary>The console's media sharing settings page.</summary>
        private static Guid MediaSharingGuid = new Guid("{3E7C5A19-0D84-4B2F-96A1-C8F2E4B07D36}");

        public MediaStreaming(IConsoleServices svc)
            : base(svc, KeyNames.REG_MEDIASHARING, "Media streaming",
                "Share your music, photos and videos with the media players on your network.",
                Resources.earphones, "assistant_media.htm", "Configure") { }

        /// <summary>
        /// Only the key's existence is tested, not its contents.
        /// </summary>
        protected override bool Check() { return RegistryHelper.KeyExists(KeyNames.REG_MSMCSHARES); }

        protected override bool DoConfigure()
        {
            services.OpenSettings(MediaSharingGuid);
            return true;
        }
    }

    public class LearnMore : AssistantStep
    {
        public LearnMore(IConsoleServices svc)
            : base(svc, KeyNames.REG_LEARN, "Learn more",
                "Read about everything else your server can do.",
                Resources.HelpIcon, "assistant_learn.htm", "Learn more") { }

        protected override bool DoConfigure()
        {
            services.OpenUrl(ServerUrl("/" + Resources.ReadMeURL));
            return true;
        }
    }
}
