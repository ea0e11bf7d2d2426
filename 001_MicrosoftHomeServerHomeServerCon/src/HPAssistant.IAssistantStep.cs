using System.Drawing;

namespace HPAssistant
{
    /// <summary>
    /// One task of the setup assistant: what the window shows for it, whether it is done, and the
    /// action its Configure button runs.
    /// </summary>
    public interface IAssistantStep
    {
        string Title { get; }
        string Text { get; }
        Image Icon { get; }
        string HelpString { get; }
        string HelpFile { get; }
        string HelpLink { get; }
        bool IsComplete { get; }
        string StatusText { get; }
        bool CanConfigure { get; }
        bool ConfigureEnabled { get; }
        string ConfigureLabel { get; }

        /// <summary>
        /// Runs the step's action; true when it was done, and the assistant then closes.
        /// </summary>
        bool Configure();
    }
}
