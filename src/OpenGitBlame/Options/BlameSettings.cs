using System;
using System.ComponentModel.Composition;

namespace OpenGitBlame.Options
{
    /// <summary>
    /// Live display settings, shared by the settings page (the only writer,
    /// on the UI thread) and the adornments (readers that re-render on change).
    /// </summary>
    [Export]
    public sealed class BlameSettings
    {
        public bool Enabled { get; private set; } = true;

        public string Format { get; private set; } = GeneralOptionsPage.DefaultFormat;

        public event EventHandler Changed;

        public void Update(bool enabled, string format)
        {
            Enabled = enabled;
            // A blank format falls back to the default, so Format is never empty or whitespace.
            Format = string.IsNullOrWhiteSpace(format) ? GeneralOptionsPage.DefaultFormat : format;
            // Raised on every call, even when nothing changed.
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
