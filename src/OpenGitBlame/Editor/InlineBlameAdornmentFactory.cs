/*
 * Attaches an inline blame adornment to each primary document view of text content whose buffer is
 * backed by a text document.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;
using OpenGitBlame.Git;
using OpenGitBlame.Options;

namespace OpenGitBlame.Editor
{
    [Export(typeof(IWpfTextViewCreationListener))]
    [ContentType("text")]
    [TextViewRole(PredefinedTextViewRoles.PrimaryDocument)]
    internal sealed class InlineBlameAdornmentFactory : IWpfTextViewCreationListener
    {
        /// <summary>
        /// Declares the layer the adornment draws on, ordered after the text layer so it renders
        /// above the text.
        /// </summary>
        [Export(typeof(AdornmentLayerDefinition))]
        [Name(InlineBlameAdornment.LayerName)]
        [Order(After = PredefinedAdornmentLayers.Text)]
        public AdornmentLayerDefinition LayerDefinition { get; set; }

        [Import]
        public ITextDocumentFactoryService DocumentFactory { get; set; }

        [Import]
        public BlameProvider BlameProvider { get; set; }

        [Import]
        public BlameSettings Settings { get; set; }

        [Import]
        public JoinableTaskContext JoinableTaskContext { get; set; }

        public void TextViewCreated(IWpfTextView textView)
        {
            // Views whose buffer has no text document get no adornment.
            if (!DocumentFactory.TryGetTextDocument(textView.TextDataModel.DocumentBuffer, out var document))
            {
                return;
            }

            // The view's property bag holds a single instance, so a repeated call for the same
            // view creates nothing new.
            textView.Properties.GetOrCreateSingletonProperty(() =>
                new InlineBlameAdornment(textView, document, BlameProvider, Settings, JoinableTaskContext.Factory));
        }
    }
}
