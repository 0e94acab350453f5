/*
 * Shows blame for the caret's line as faded italic text just past that line's end, with author,
 * date, hash and summary in a tooltip. Caret, edit, focus and settings events, plus some layout
 * and file events, lead into Refresh. Refresh redraws from cached blame, and it restarts a
 * debounce timer whenever the cache belongs to another snapshot or is marked stale. The timer's
 * tick runs FetchBlameAsync, which gets blame for the current snapshot from the provider. It
 * stores that blame on the UI thread if no newer fetch has begun, then calls Refresh again.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Threading;
using OpenGitBlame.Core;
using OpenGitBlame.Git;
using OpenGitBlame.Options;
using Task = System.Threading.Tasks.Task;

namespace OpenGitBlame.Editor
{
    /// <summary>
    /// Draws the active line's blame at the end of that line, and keeps it fresh
    /// as the caret moves or the buffer changes.
    /// </summary>
    internal sealed class InlineBlameAdornment
    {
        public const string LayerName = "OpenGitBlame.InlineBlame";

        /// <summary>
        /// Debounce interval: Refresh restarts the timer on each qualifying event, so git runs only
        /// after 250 ms pass without another one.
        /// </summary>
        static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(250);

        readonly IWpfTextView _view;
        readonly ITextDocument _document;
        readonly BlameProvider _provider;
        readonly BlameSettings _settings;
        readonly JoinableTaskFactory _joinableTaskFactory;
        readonly IAdornmentLayer _layer;
        readonly DispatcherTimer _timer;

        /// <summary>
        /// Snapshot the cached blame was computed from; blame is drawn only while the caret's
        /// snapshot is this same one, because an edit can shift line numbers.
        /// </summary>
        ITextSnapshot _blameSnapshot;
        IReadOnlyList<BlameInfo> _blame;
        /// <summary>
        /// Set when cached blame is known to be out of date though the snapshot is unchanged, so
        /// Refresh still schedules a fetch.
        /// </summary>
        bool _stale;
        int _lastRequest;

        public InlineBlameAdornment(IWpfTextView view, ITextDocument document, BlameProvider provider, BlameSettings settings, JoinableTaskFactory joinableTaskFactory)
        {
            _view = view;
            _document = document;
            _provider = provider;
            _settings = settings;
            _joinableTaskFactory = joinableTaskFactory;
            _layer = view.GetAdornmentLayer(LayerName);

            // The editor calls the factory on the UI thread. Tick and Refresh are
            // UI work; the git-running fetch hops to a thread of its own.
            _timer = new DispatcherTimer(Delay, DispatcherPriority.Background, OnTimerTick, view.VisualElement.Dispatcher);
            // This DispatcherTimer constructor starts the timer at once; stopping it leaves
            // scheduling to Refresh.
            _timer.Stop();

            view.Caret.PositionChanged += OnCaretPositionChanged;
            view.LayoutChanged += OnLayoutChanged;
            view.GotAggregateFocus += OnGotFocus;
            view.Closed += OnClosed;
            document.TextBuffer.Changed += OnTextChanged;
            document.FileActionOccurred += OnFileActionOccurred;

            settings.Changed += OnSettingsChanged;

            Refresh();
        }

        /// <summary>Shows the cached blame for the caret's line, or nothing.</summary>
        void Refresh()
        {
            _layer.RemoveAllAdornments();

            if (!_settings.Enabled || _view.IsClosed)
            {
                return;
            }

            var position = CaretInDocument();
            if (position == null)
            {
                return;
            }

            // Fetch only when we have nothing, or when the buffer changed on us —
            // never because the caret moved to another line, as that would re-run
            // blame on every keystroke.
            if (position.Value.Snapshot != _blameSnapshot || _stale)
            {
                // Stop then Start restarts the interval, so with edits every 100 ms the tick waits
                // until 250 ms after the last one.
                _timer.Stop();
                _timer.Start();
            }

            // Blame from an older snapshot may be off by inserted or removed lines, so nothing is
            // drawn until the new fetch lands; a stale but matching snapshot still shows its old
            // blame meanwhile.
            if (position.Value.Snapshot != _blameSnapshot)
            {
                return;
            }

            var line = position.Value.GetContainingLine().LineNumber;
            if (_blame == null || line >= _blame.Count || _blame[line].CommitHash.Length == 0)
            {
                return;
            }

            Draw(_blame[line]);
        }

        void Draw(BlameInfo info)
        {
            if (_view.FormattedLineSource == null)
            {
                return;
            }

            var caretLine = _view.Caret.Position.BufferPosition.GetContainingLine();
            // Looking up the line's end picks the last visual line when the line wraps, so the
            // text follows the final segment.
            var lastViewLine = _view.GetTextViewLineContainingBufferPosition(caretLine.End);
            if (lastViewLine == null || lastViewLine.VisibilityState == VisibilityState.Unattached)
            {
                return;
            }

            var defaults = _view.FormattedLineSource.DefaultTextProperties;

            var textBlock = new TextBlock
            {
                Text = BlameFormatter.Format(_settings.Format, info, DateTimeOffset.Now),
                FontFamily = defaults.Typeface.FontFamily,
                FontSize = defaults.FontRenderingEmSize,
                FontStyle = FontStyles.Italic,
                Foreground = defaults.ForegroundBrush,
                Opacity = 0.5,
                ToolTip = ToolTipText(info)
            };

            // Two ems of breathing room after the line's last character.
            Canvas.SetLeft(textBlock, lastViewLine.TextRight + defaults.FontRenderingEmSize * 2);
            Canvas.SetTop(textBlock, lastViewLine.TextTop);

            // OwnerControlled leaves removal to this class; each Refresh clears the layer first.
            _layer.AddAdornment(AdornmentPositioningBehavior.OwnerControlled, lastViewLine.Extent, null, textBlock, null);
        }

        static string ToolTipText(BlameInfo info)
        {
            if (!info.IsCommitted)
            {
                return BlameFormatter.UncommittedText;
            }

            var ago = BlameFormatter.TimeAgo(info.AuthorTime, DateTimeOffset.Now);
            return $"{info.Author} <{info.AuthorEmail}>\n" +
                $"{info.AuthorTime:f} ({ago})\n" +
                $"{info.ShortHash}\n\n{info.Summary}";
        }

        SnapshotPoint? CaretInDocument()
        {
            return _view.Caret.Position.Point.GetPoint(_document.TextBuffer, PositionAffinity.Successor);
        }

        async Task FetchBlameAsync()
        {
            var point = CaretInDocument();
            if (point == null)
            {
                return;
            }

            // Taken before the first await, on the UI thread, so numbers follow the order in which
            // fetches start.
            var request = ++_lastRequest;
            var snapshot = point.Value.Snapshot;

            var blame = await _provider.GetBlameAsync(_document.FilePath, snapshot);

            await _joinableTaskFactory.SwitchToMainThreadAsync();

            // Another caret move or edit has started a newer fetch of its own; its
            // blame is about to land and supersede this one.
            if (request != _lastRequest)
            {
                return;
            }

            _blameSnapshot = snapshot;
            _blame = blame;
            _stale = false;

            // The snapshot now matches and the stale flag is clear, so this Refresh draws without
            // scheduling another fetch unless the buffer changed meanwhile.
            Refresh();
        }

        void OnTimerTick(object sender, EventArgs e)
        {
            // Stopped first so each tick fetches once; Refresh restarts it when needed.
            _timer.Stop();
            _joinableTaskFactory.RunAsync(FetchBlameAsync).FileAndForget("OpenGitBlame/FetchBlame");
        }

        void OnCaretPositionChanged(object sender, CaretPositionChangedEventArgs e) => Refresh();

        void OnTextChanged(object sender, TextContentChangedEventArgs e) => Refresh();

        void OnSettingsChanged(object sender, EventArgs e) => Refresh();

        void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            // The caret's line was laid out again, so its text has to be placed again.
            var caretLineEnd = _view.Caret.Position.BufferPosition.GetContainingLine().End;
            foreach (var viewLine in e.NewOrReformattedLines)
            {
                if (viewLine.ContainsBufferPosition(caretLineEnd))
                {
                    Refresh();
                    break;
                }
            }
        }

        /// <summary>
        /// Regaining focus drops cached blame so it is fetched again for the current state.
        /// </summary>
        void OnGotFocus(object sender, EventArgs e) => ForgetBlame();

        void OnFileActionOccurred(object sender, TextDocumentFileActionEventArgs e)
        {
            if (e.FileActionType.HasFlag(FileActionTypes.ContentSavedToDisk) || e.FileActionType.HasFlag(FileActionTypes.DocumentRenamed))
            {
                ForgetBlame();
            }
        }

        void ForgetBlame()
        {
            _provider.Invalidate(_document.TextBuffer);
            // Without this flag Refresh would see a matching snapshot and not schedule the fetch.
            _stale = true;
            Refresh();
        }

        void OnClosed(object sender, EventArgs e)
        {
            // Stops a pending fetch and detaches every handler the constructor attached; the
            // shared settings object would otherwise keep this adornment reachable after the view
            // closes.
            _timer.Stop();
            _view.Caret.PositionChanged -= OnCaretPositionChanged;
            _view.LayoutChanged -= OnLayoutChanged;
            _view.GotAggregateFocus -= OnGotFocus;
            _view.Closed -= OnClosed;
            _document.TextBuffer.Changed -= OnTextChanged;
            _document.FileActionOccurred -= OnFileActionOccurred;
            _settings.Changed -= OnSettingsChanged;
        }
    }
}
