/*
 * Options page holding the on/off switch and the message format as property-grid entries; it
 * raises Applied after the user applies changes so the package can copy them into the shared
 * settings.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using OpenGitBlame.Core;

namespace OpenGitBlame.Options
{
    [ComVisible(true)]
    [Guid("e202e854-9b14-4df3-9fab-c89655728b88")]
    public class GeneralOptionsPage : DialogPage
    {
        public const string CategoryName = "Inline Git Blame";
        public const string PageName = "General";
        public const string DefaultFormat = BlameFormatter.DefaultFormat;

        [Category("General")]
        [DisplayName("Enabled")]
        [Description("When off, no blame is shown and git isn't run.")]
        [DefaultValue(true)]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// An empty or whitespace format falls back to the default when copied into the shared
        /// settings.
        /// </summary>
        [Category("Inline blame")]
        [DisplayName("Message format")]
        [Description("The text shown after the line. Placeholders: " +
            "{author}, {email}, {date}, {ago}, {summary} and {hash}.")]
        [DefaultValue(DefaultFormat)]
        public string Format { get; set; } = DefaultFormat;

        public event EventHandler Applied;

        protected override void OnApply(PageApplyEventArgs e)
        {
            base.OnApply(e);

            // Only a real Apply raises the event; cancelled applies leave the shared settings as
            // they were.
            if (e.ApplyBehavior == ApplyKind.Apply)
            {
                Applied?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
