/*
 * Registers four editor menu commands and carries them out: toggling inline blame, opening the
 * caret line's commit in a browser, copying its hash, and showing the options page. The shared
 * BlameSettings object is the state they all read: its Enabled flag sets the toggle's check mark
 * and enables the two commit commands. Both commit commands first call GetCaretBlameAsync, which
 * turns the focused view into a file path and caret line, asks BlameProvider for per-line blame,
 * and shows a message box instead of returning a result when the line can't be used. Async work
 * starts without being awaited and switches back to the main thread before any UI, clipboard or
 * process call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using OpenGitBlame.Core;
using OpenGitBlame.Git;
using OpenGitBlame.Options;

namespace OpenGitBlame.Commands
{
    /// <summary>
    /// The editor menu: Enable / Disable, Copy Hash, Open Commit, Open Settings.
    /// </summary>
    internal sealed class BlameCommands
    {
        /// <summary>
        /// Each command is identified by this GUID plus one of the IDs below, so the menu
        /// definition has to use the same pairs for these handlers to be bound.
        /// </summary>
        public static readonly Guid CommandSet = new("8545fe04-0d13-4a4f-a59e-9742a8a39c43");

        public const int EnabledCommandId = 0x0100;
        public const int OpenCommitCommandId = 0x0101;
        public const int CopyHashCommandId = 0x0102;
        public const int OpenSettingsCommandId = 0x0103;

        private readonly AsyncPackage _package;
        private readonly GeneralOptionsPage _optionsPage;
        private readonly BlameSettings _settings;
        private readonly BlameProvider _provider;
        private readonly IVsEditorAdaptersFactoryService _editorAdapters;
        private readonly ITextDocumentFactoryService _documentFactory;

        public BlameCommands(AsyncPackage package,
                             GeneralOptionsPage optionsPage,
                             BlameSettings settings,
                             BlameProvider provider,
                             IVsEditorAdaptersFactoryService editorAdapters,
                             ITextDocumentFactoryService documentFactory)
        {
            _package = package;
            _optionsPage = optionsPage;
            _settings = settings;
            _provider = provider;
            _editorAdapters = editorAdapters;
            _documentFactory = documentFactory;
        }

        public void Register(IMenuCommandService commandService)
        {
            var enabled = new OleMenuCommand(delegate (object _, EventArgs _)
            {
                ToggleEnabled();
            }, new CommandID(CommandSet, EnabledCommandId));
            // BeforeQueryStatus runs each time the menu is queried, so the check mark follows the
            // current setting without any change notification.
            enabled.BeforeQueryStatus += delegate (object _, EventArgs _)
            {
                // The menu item shows a check mark while blame is enabled.
                enabled.Checked = _settings.Enabled;
            };
            commandService.AddCommand(enabled);

            AddCommitCommand(commandService, OpenCommitCommandId, OpenCommitAsync);
            AddCommitCommand(commandService, CopyHashCommandId, CopyHashAsync);

            // A plain MenuCommand with no status handler, so Settings stays available even while
            // blame is disabled.
            commandService.AddCommand(new MenuCommand(delegate (object _, EventArgs _)
            {
                _package.ShowOptionPage(typeof(GeneralOptionsPage));
            }, new CommandID(CommandSet, OpenSettingsCommandId)));
        }

        /// <summary>
        /// Shared wiring for the two commit commands: run the action without waiting for it, and
        /// enable the command only while blame is on.
        /// </summary>
        private void AddCommitCommand(IMenuCommandService commandService, int id, Func<Task> action)
        {
            var command = new OleMenuCommand(delegate (object _, EventArgs _)
            {
                Run(action);
            }, new CommandID(CommandSet, id));
            command.BeforeQueryStatus += delegate (object _, EventArgs _)
            {
                command.Enabled = _settings.Enabled;
            };
            commandService.AddCommand(command);
        }

        private void ToggleEnabled()
        {
            // The page is flipped and saved first, then the shared settings are refreshed from the
            // page, so Format is passed along unchanged with the new Enabled value.
            _optionsPage.Enabled = !_optionsPage.Enabled;
            _optionsPage.SaveSettingsToStorage();
            _settings.Update(_optionsPage.Enabled, _optionsPage.Format);
        }

        private async Task OpenCommitAsync()
        {
            (string path, BlameInfo info)? caret = await GetCaretBlameAsync();
            if (caret == null)
            {
                return;
            }

            // A null URL means the provider found no browsable remote for the file's repository.
            string url = await _provider.GetCommitUrlAsync(caret.Value.path, caret.Value.info.CommitHash);

            // The awaits above may resume off the UI thread, and the message box and process start
            // below need the main thread.
            await _package.JoinableTaskFactory.SwitchToMainThreadAsync();
            if (url == null)
            {
                ShowMessage($"Commit {caret.Value.info.ShortHash} has no web page: the repository has no remote that can be opened in a browser.");
                return;
            }

            // UseShellExecute hands the URL to the shell so it opens in the default browser
            // instead of being started as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        private async Task CopyHashAsync()
        {
            (string path, BlameInfo info)? caret = await GetCaretBlameAsync();
            if (caret == null)
            {
                return;
            }

            // The WPF clipboard must be accessed from the UI thread.
            await _package.JoinableTaskFactory.SwitchToMainThreadAsync();
            Clipboard.SetText(caret.Value.info.CommitHash);
        }

        /// <summary>
        /// The blameinfo for the line the caret is on, in the active text view.
        /// </summary>
        private async Task<(string path, BlameInfo info)?> GetCaretBlameAsync()
        {
            await _package.JoinableTaskFactory.SwitchToMainThreadAsync();

            if (await _package.GetServiceAsync(typeof(SVsTextManager)) is not IVsTextManager textManager)
            {
                return null;
            }

            // The 1 asks for the view that has focus, and the null buffer accepts a view on any
            // buffer.
            if (textManager.GetActiveView(1, null, out IVsTextView view) != VSConstants.S_OK)
            {
                return null;
            }

            IWpfTextView wpfView = _editorAdapters.GetWpfTextView(view);
            // DocumentBuffer is the buffer backed by the file, which is the one ITextDocument can
            // map to a path.
            if (wpfView == null || !_documentFactory.TryGetTextDocument(wpfView.TextDataModel.DocumentBuffer, out ITextDocument document))
            {
                return null;
            }

            // Maps the caret from the view's buffer into the document buffer; the result is null
            // when that position has no counterpart there.
            SnapshotPoint? caretPoint =
                wpfView.Caret.Position.Point.GetPoint(document.TextBuffer, PositionAffinity.Successor);
            if (caretPoint == null)
            {
                return null;
            }

            // Blame is requested for the snapshot the caret point belongs to, so its list indexes
            // match that snapshot's zero-based line numbers.
            IReadOnlyList<BlameInfo> blame = await _provider.GetBlameAsync(document.FilePath, caretPoint.Value.Snapshot);

            await _package.JoinableTaskFactory.SwitchToMainThreadAsync();

            int line = caretPoint.Value.GetContainingLine().LineNumber;
            if (blame == null || line >= blame.Count)
            {
                ShowMessage("This file isn't tracked by git.");
                return null;
            }

            BlameInfo info = blame[line];
            // Lines not yet in any commit have no hash to open or copy.
            if (!info.IsCommitted)
            {
                ShowMessage("This line hasn't been committed yet.");
                return null;
            }

            return (document.FilePath, info);
        }

        /// <summary>
        /// Shows an informational box with a single OK button, which is the default.
        /// </summary>
        private void ShowMessage(string message)
        {
            VsShellUtilities.ShowMessageBox(_package, message, "Inline Git Blame",
                                            OLEMSGICON.OLEMSGICON_INFO, OLEMSGBUTTON.OLEMSGBUTTON_OK,
                                            OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }

        /// <summary>
        /// Starts <paramref name="action"/> without waiting for it; failures are reported through FileAndForget.
        /// </summary>
        private void Run(Func<Task> action)
        {
            // The string is the event name used for fault reporting, and the menu handler returns
            // as soon as the task has started.
            _package.JoinableTaskFactory.RunAsync(action).FileAndForget("OpenGitBlame/Command");
        }
    }
}
