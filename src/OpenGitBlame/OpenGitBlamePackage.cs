/*
 * Visual Studio package that loads in the background once the shell has started, registers the
 * options page and menu commands, and keeps the shared BlameSettings in step with the options
 * page. InitializeAsync fetches services off the main thread, switches to it, copies the page's
 * values into the settings, subscribes to the page's Applied event and registers the commands.
 * After that, each Apply on the page pushes its values into the settings again.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using OpenGitBlame.Commands;
using OpenGitBlame.Git;
using OpenGitBlame.Options;
using Task = System.Threading.Tasks.Task;

namespace OpenGitBlame
{
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    // Load the package as soon as Visual Studio starts, so the settings page is
    // available from the start rather than the first time the editor is used.
    [ProvideAutoLoad(VSConstants.UICONTEXT.ShellInitialized_string, PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideOptionPage(typeof(GeneralOptionsPage), GeneralOptionsPage.CategoryName, GeneralOptionsPage.PageName, 0, 0, true)]
    [Guid(PackageGuidString)]
    public sealed class OpenGitBlamePackage : AsyncPackage
    {
        const string PackageGuidString = "2e6e4f4f-a80a-4234-b678-c8d701dab045";

        GeneralOptionsPage _optionsPage;
        BlameSettings _settings;

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            await base.InitializeAsync(cancellationToken, progress);

            var componentModel = await GetServiceAsync(typeof(SComponentModel)) as IComponentModel;
            if (componentModel == null)
            {
                // Without the component model neither the settings nor the commands can be
                // obtained, so the package sets up nothing.
                return;
            }

            var commandService = await GetServiceAsync(typeof(IMenuCommandService)) as IMenuCommandService;

            // DialogPage and command registration have thread requirements, so
            // switch to the main thread for the UI-facing parts.
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            _optionsPage = (GeneralOptionsPage)GetDialogPage(typeof(GeneralOptionsPage));
            _settings = componentModel.GetService<BlameSettings>();
            // Copied once before subscribing, so the settings hold the page's current values
            // before any Apply.
            ApplySettings();
            _optionsPage.Applied += OnOptionsApplied;

            var commands = new BlameCommands(
                this,
                _optionsPage,
                _settings,
                componentModel.GetService<BlameProvider>(),
                componentModel.GetService<IVsEditorAdaptersFactoryService>(),
                componentModel.GetService<ITextDocumentFactoryService>());

            // Without a command service the commands are created but not registered.
            if (commandService != null)
            {
                commands.Register(commandService);
            }
        }

        void OnOptionsApplied(object sender, EventArgs e)
        {
            ApplySettings();
        }

        void ApplySettings()
        {
            // An empty or whitespace format is replaced by the default inside Update.
            _settings?.Update(_optionsPage.Enabled, _optionsPage.Format);
        }

        protected override void Dispose(bool disposing)
        {
            // _optionsPage stays null when initialization ended early, leaving nothing to detach.
            if (disposing && _optionsPage != null)
            {
                _optionsPage.Applied -= OnOptionsApplied;
            }

            base.Dispose(disposing);
        }
    }
}
