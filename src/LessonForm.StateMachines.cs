/*
 * Saves per-lesson notes when the window closes, detaches handlers and releases resources after it
 * has closed, reads values from JSON payloads, and totals viewing progress across the control
 * tree. Three IAsyncStateMachine structs do the network work. FetchTextStateMachine sends a GET
 * and returns the status code with the body text. LessonLoader awaits that fetch and turns the
 * body into Lesson objects, while LessonDownloader waits for initialization, resolves a lesson's
 * video URL and hands a FetchContext to a job window. DayGroupPanelBuilder clips a group header to
 * a rounded shape and draws a border inside it in a colour that follows the theme.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class LessonForm : Form
{
    /// <summary>
    /// Copies the seen flag and note of every listed lesson into noteStates, keyed by Lesson.Index,
    /// and then saves. When noteStates is null, nothing is collected or saved.
    /// </summary>
    private void OnFormClosing(object sender, FormClosingEventArgs e)
    {
        // Any exception stops the loop at that point and skips Save, and the form still closes.
        try
        {
            if (noteStates == null)
                return;
            DayGroup group = null;
            foreach (DayGroup current in dayGroups)
            {
                group = current;
                if (group?.RowsPanel != null)
                {
                    foreach (Control child in group.RowsPanel.Controls)
                    {
                        // A row counts only if it is a Panel whose first child is a
                        // PlaybackControl tagged with its Lesson. The row's other children are not
                        // inspected.
                        if (!(child is Panel row) || row.Controls.Count <= 0)
                            continue;
                        if (!(row.Controls[0] is PlaybackControl playback))
                            continue;
                        if (playback.Tag is Lesson lesson)
                            noteStates.Set(lesson.Index, new NoteState
                            {
                                Seen = playback.GetSeen(),
                                Note = playback.GetNote()
                            });
                    }
                }
            }

            // Save runs once, after all groups, so a failure while reading any row means no notes
            // are written.
            noteStates.Save();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each cleanup step has its own try block, so a failure detaching one handler does not stop
    /// the later steps or the release of resources.
    /// </summary>
    private void OnFormClosed(object sender, FormClosedEventArgs e)
    {
        try
        {
            if (layoutChangedHandler != null)
                RemoveLayoutChanged(layoutChangedHandler);
        }
        catch
        {
        }

        try
        {
            ThemeManager.RemoveThemeChanged(OnThemeChanged);
        }
        catch
        {
        }

        try
        {
            ReleaseResources();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the integer from the first regex match in text, or int.MaxValue when nothing
    /// matches. Null text is matched as an empty string. If the matched text is not a valid Int32,
    /// for example a value beyond int range, int.Parse throws.
    /// </summary>
    internal static int ParseLeadingNumber(string text)
    {
        var match = System.Text.RegularExpressions.Regex.Match(text ?? string.Empty, StringTable.czn(-1881679630));
        if (!match.Success)
            return int.MaxValue;
        return int.Parse(match.Value);
    }

    private void OnMouseClick(object sender, MouseEventArgs e)
    {
        FocusList();
    }

    /// <summary>
    /// Tries the keys in order and returns the first one present as a string or a number. A number
    /// comes back as its raw JSON text, so 12.50 stays "12.50". A key present with another kind
    /// (null, object, bool) is skipped and the next key is tried. Returns null when no key
    /// qualifies.
    /// </summary>
    private static string ReadFirstString(string[] keys, ref RawPayload payload)
    {
        foreach (string key in keys)
            if (payload.Json.TryGetProperty(key, out var value))
            {
                if (value.ValueKind == System.Text.Json.JsonValueKind.String)
                    return value.GetString();
                if (value.ValueKind == System.Text.Json.JsonValueKind.Number)
                    return value.GetRawText();
            }

        return null;
    }

    /// <summary>
    /// Works like ReadFirstString but for integers. A JSON number must fit in Int32, so 3.5 or
    /// 3000000000 falls through to the next key, and a string must pass int.TryParse, so "42" gives
    /// 42. Returns null when no key yields a value.
    /// </summary>
    private static int? ReadFirstInt(string[] keys, ref RawPayload payload)
    {
        foreach (string key in keys)
            if (payload.Json.TryGetProperty(key, out var value))
            {
                if (value.ValueKind == System.Text.Json.JsonValueKind.Number && value.TryGetInt32(out var number))
                    return number;
                if (value.ValueKind == System.Text.Json.JsonValueKind.String && int.TryParse(value.GetString(), out var parsed))
                    return parsed;
            }

        return null;
    }

    /// <summary>
    /// Walks the control tree depth first and adds each PlaybackControl's figures into metrics.
    /// owner and metrics are passed by ref, so every recursive call adds into the caller's variable
    /// rather than into a copy.
    /// </summary>
    private void AccumulateProgress(Control control, ref OwnerInfo owner, ref LayoutMetrics metrics)
    {
        PlaybackControl playback = control as PlaybackControl;
        if (playback != null)
        {
            // LessonCount counts playback controls, SeenCount counts those with auto-advance set,
            // TotalSeconds sums known durations.
            metrics.LessonCount++;
            if (playback.GetSeen())
                metrics.SeenCount++;
            if (playback.GetDuration().HasValue)
                metrics.TotalSeconds += playback.GetDuration().Value;
            // Saved playback positions are folded in only when no player is open; failures
            // reading history are ignored per control.
            if (!owner.IsPlayerOpen)
                try
                {
                    if (playback.Tag is Lesson lesson)
                    {
                        // The saved value is looked up by the lesson's local video path, so a
                        // lesson without a saved entry adds no watched time.
                        double? saved = UsageHistory.GetSavedValue(GetLocalVideoPath(lesson));
                        if (saved.HasValue)
                        {
                            // Negative saved positions count as zero. Example: saved 90 with
                            // duration 60 adds 60 watched seconds and sets watched to 1, while
                            // saved 30 of 60 adds 30 and sets 0.5.
                            var position = Math.Max(0d, saved.Value);
                            // The control's own duration is used first, with the lesson's
                            // DurationSeconds as the fallback. With neither, duration stays 0 and
                            // the lesson adds no watched time.
                            double duration = 0d;
                            if (playback.GetDuration().HasValue)
                                duration = playback.GetDuration().Value;
                            else if (lesson.DurationSeconds.HasValue)
                                duration = lesson.DurationSeconds.Value;
                            if (duration > 0d)
                            {
                                metrics.WatchedSeconds += Math.Min(position, duration);
                                playback.SetWatched(Math.Max(0d, Math.Min(1d, position / duration)));
                            }
                        }
                    }
                }
                catch
                {
                }

            // Playback controls are leaves here, so their children are never visited.
            return;
        }

        // While a filter is active, hidden controls and their whole subtree are left out of the
        // totals. Without a filter, hidden controls still count.
        if (hasActiveFilter && !control.Visible)
            return;
        foreach (Control child in control.Controls)
            AccumulateProgress(child, ref owner, ref metrics);
    }

    /// <summary>
    /// Starts the response-check machine through its builder. Start runs MoveNext on the calling
    /// thread until the first await that is not already complete, and the ref lets the builder work
    /// on the caller's instance.
    /// </summary>
    private static void StartRunner(ref ResponseCheckStateMachine machine)
    {
        machine.builder.Start(ref machine);
    }

    /// <summary>
    /// Loads a lesson list: it fetches the text at url, parses it as JSON and builds one Lesson per
    /// element of the items array. Its Task&lt;List&lt;Lesson&gt;&gt; completes with the list, or
    /// faults with the exception that stopped it.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct LessonLoader : IAsyncStateMachine
    {
        /// <summary>
        /// Any nonzero value on entry starts from the top, 0 resumes after the fetch, and -2 marks
        /// completion.
        /// </summary>
        public int state;
        public AsyncTaskMethodBuilder<List<Lesson>> builder;
        public LessonForm owner;

        public string url;

        /// <summary>
        /// Kept in a field so the list survives the suspension on the fetch. It is cleared on
        /// completion.
        /// </summary>
        private List<Lesson> lessons;
        private ConfiguredTaskAwaitable<LessonPayload>.ConfiguredTaskAwaiter awaiter;

        void IAsyncStateMachine.MoveNext()
        {
            int currentState = state;
            LessonForm form = owner;
            List<Lesson> result;
            try
            {
                ConfiguredTaskAwaitable<LessonPayload>.ConfiguredTaskAwaiter payloadAwaiter;
                if (currentState != 0)
                {
                    lessons = new List<Lesson>();
                    // ConfigureAwait(false) means the parsing after the fetch may run on a
                    // thread-pool thread rather than on the caller's context.
                    payloadAwaiter = form.FetchTextAsync(url, CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter();
                    if (!payloadAwaiter.IsCompleted)
                    {
                        // The state and awaiter are stored before suspending, so the next MoveNext
                        // takes the else branch and reads the result from the saved awaiter.
                        currentState = (state = 0);
                        awaiter = payloadAwaiter;
                        builder.AwaitUnsafeOnCompleted(ref payloadAwaiter, ref this);
                        return;
                    }
                }
                else
                {
                    payloadAwaiter = awaiter;
                    awaiter = default(ConfiguredTaskAwaitable<LessonPayload>.ConfiguredTaskAwaiter);
                    currentState = (state = -1);
                }

                // Only the body text is used. A body that is not valid JSON makes Parse throw, and
                // the task faults with that exception.
                string text = payloadAwaiter.GetResult().Message;
                // Trailing commas in arrays and objects are accepted instead of being rejected as
                // invalid JSON.
                var options = new System.Text.Json.JsonDocumentOptions { AllowTrailingCommas = true };
                using (var document = JsonDocument.Parse(text, options))
                {
                    JsonElement root = document.RootElement;
                    // If this property is missing or is not an array, the list stays empty and the
                    // task still succeeds.
                    if (root.TryGetProperty(StringTable.czn(-1881678664), out var items) && items.ValueKind == JsonValueKind.Array)
                    {
                        int index = 0;
                        foreach (JsonElement item in items.EnumerateArray())
                        {
                            // Index is 1-based and counts every element. The third element gets
                            // Index 3 and, if it has no title, a default title ending in 3.
                            index++;
                            Lesson lesson = new Lesson();
                            lesson.Index = index;
                            lesson.Title = GetJsonString(item, StringTable.czn(-1881681022));
                            if (string.IsNullOrWhiteSpace(lesson.Title))
                                lesson.Title = StringTable.czn(-1881680816) + index;
                            lesson.Description = GetJsonString(item, StringTable.czn(-1881680898));
                            lesson.VideoUrl = GetJsonString(item, StringTable.czn(-1881680928));
                            // If the first URL key is blank, the second key is tried. The second
                            // key is the same one that attachments use for their URL.
                            if (string.IsNullOrWhiteSpace(lesson.VideoUrl))
                                lesson.VideoUrl = GetJsonString(item, StringTable.czn(-1881680944));
                            lesson.DurationSeconds = GetJsonInt(item, StringTable.czn(-1881680950));
                            lesson.GroupTitle = GetJsonString(item, StringTable.czn(-1881681089));
                            // Attachments may be a string or an array, and any other kind leaves
                            // the list empty. A blank string, or one equal to a fixed marker, adds
                            // nothing.
                            if (item.TryGetProperty(StringTable.czn(-1881681119), out var attachments))
                                if (attachments.ValueKind == System.Text.Json.JsonValueKind.String)
                                {
                                    string attachmentText = attachments.GetString();
                                    // A string that starts with a given prefix is parsed as a JSON
                                    // array of attachment objects. Any other string is taken as a
                                    // single URL with the default name.
                                    if (!string.IsNullOrWhiteSpace(attachmentText) && !(attachmentText.Trim() == StringTable.czn(-1881683696)))
                                        if (attachmentText.TrimStart().StartsWith(StringTable.czn(-1881681140)))
                                            try
                                            {
                                                // A failure in the embedded array is caught here.
                                                // Attachments already added stay, and loading moves
                                                // on to the next lesson field.
                                                using (var attachmentDocument = JsonDocument.Parse(attachmentText))
                                                {
                                                    JsonElement attachmentRoot = attachmentDocument.RootElement;
                                                    if (attachmentRoot.ValueKind == JsonValueKind.Array)
                                                    {
                                                        foreach (JsonElement attachment in attachmentRoot.EnumerateArray())
                                                        {
                                                            string name = GetJsonString(attachment, StringTable.czn(-1881681133));
                                                            if (string.IsNullOrWhiteSpace(name))
                                                                name = StringTable.czn(-1881683704);
                                                            string attachmentUrl = GetJsonString(attachment, StringTable.czn(-1881680944));
                                                            // Entries without a URL are dropped, and a missing
                                                            // name falls back to a default label.
                                                            if (!string.IsNullOrWhiteSpace(attachmentUrl))
                                                                lesson.Attachments.Add(new UpdateSource
                                                                {
                                                                    Name = name,
                                                                    Url = form.ResolveUrl(attachmentUrl)
                                                                });
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception)
                                            {
                                            }
                                        else
                                            lesson.Attachments.Add(new UpdateSource
                                            {
                                                Name = StringTable.czn(-1881683704),
                                                Url = form.ResolveUrl(attachmentText)
                                            });
                                }
                                else if (attachments.ValueKind == System.Text.Json.JsonValueKind.Array)
                                {
                                    // Uses the same per-entry rules as the embedded string form: a
                                    // default name when none is given, and no attachment without a
                                    // URL.
                                    foreach (JsonElement attachment in attachments.EnumerateArray())
                                    {
                                        string name = GetJsonString(attachment, StringTable.czn(-1881681133));
                                        if (string.IsNullOrWhiteSpace(name))
                                            name = StringTable.czn(-1881683704);
                                        string attachmentUrl = GetJsonString(attachment, StringTable.czn(-1881680944));
                                        if (!string.IsNullOrWhiteSpace(attachmentUrl))
                                            lesson.Attachments.Add(new UpdateSource
                                            {
                                                Name = name,
                                                Url = form.ResolveUrl(attachmentUrl)
                                            });
                                    }
                                }

                            lessons.Add(lesson);
                        }
                    }
                }

                result = lessons;
            }
            catch (Exception ex)
            {
                // On failure the list is released and the task faults, so lessons parsed before
                // the error are discarded.
                state = -2;
                lessons = null;
                builder.SetException(ex);
                return;
            }

            state = -2;
            lessons = null;
            builder.SetResult(result);
        }

        /// <summary>
        /// Forwards to the builder, which keeps the boxed copy of this struct once the struct is
        /// moved to the heap.
        /// </summary>
        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            builder.SetStateMachine(stateMachine);
        }
    }

    /// <summary>
    /// Prepares a lesson download: it waits for InitializeAsync, resolves the lesson's video URL,
    /// creates the target folder and opens a job window that runs context.FetchAsync. A false
    /// initialization result or a blank URL ends in a message box instead of an exception. The task
    /// completes when ShowJob returns.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct LessonDownloader : IAsyncStateMachine
    {
        public int state;
        public AsyncTaskMethodBuilder builder;
        public LessonForm owner;

        public PlaybackControl panel;

        /// <summary>
        /// Carries the owner, host panel, source URL and target path into the job, and its
        /// FetchAsync is the work handed to the job window.
        /// </summary>
        private FetchContext context;
        public Lesson lesson;

        private TaskAwaiter<bool> awaiter;

        void IAsyncStateMachine.MoveNext()
        {
            LessonForm form = owner;
            int currentState = state;
            try
            {
                TaskAwaiter<bool> readyAwaiter;
                if (currentState != 0)
                {
                    context = new FetchContext();
                    context.Owner = owner;
                    context.Host = panel;
                    // There is no ConfigureAwait here, so when the machine is started on the UI
                    // thread, the rest of the method, which shows windows, resumes on that thread.
                    readyAwaiter = form.InitializeAsync().GetAwaiter();
                    if (!readyAwaiter.IsCompleted)
                    {
                        currentState = 0;
                        state = 0;
                        awaiter = readyAwaiter;
                        builder.AwaitUnsafeOnCompleted(ref readyAwaiter, ref this);
                        return;
                    }
                }
                else
                {
                    readyAwaiter = awaiter;
                    awaiter = default(TaskAwaiter<bool>);
                    currentState = -1;
                    state = -1;
                }

                if (!readyAwaiter.GetResult())
                {
                    form.ShowMessageBox(StringTable.czn(-1881683156), StringTable.czn(-1881680665), StringTable.czn(-1881680834));
                }
                else
                {
                    context.SourceUrl = form.ResolveUrl(lesson.VideoUrl);
                    // The resolved result is checked for blank, so a lesson whose URL resolves to
                    // nothing never creates a folder or a job.
                    if (string.IsNullOrWhiteSpace(context.SourceUrl))
                    {
                        form.ShowMessageBox(StringTable.czn(-1881680863), StringTable.czn(-1881685306), StringTable.czn(-1881680834));
                    }
                    else
                    {
                        context.TargetPath = form.GetLocalVideoPath(lesson);
                        // The folder for the target path is created before the job starts. If the
                        // path has no directory part, GetDirectoryName returns null,
                        // CreateDirectory throws and the task faults.
                        Directory.CreateDirectory(Path.GetDirectoryName(context.TargetPath)!);
                        // The job window is parented to the top-level form when the lesson form is
                        // hosted inside one, and otherwise to the lesson form itself.
                        Form parent = form.TopLevelControl as Form ?? form;
                        // Only a null title falls back to the default prefix plus the formatted
                        // index. An empty title is passed as it is.
                        TaskRunnerForm.ShowJob(parent, lesson.Title ?? (StringTable.czn(-1881680816) + lesson.Index.ToString(StringTable.czn(-1881693872))), context.FetchAsync);
                    }
                }
            }
            catch (Exception ex)
            {
                state = -2;
                context = null;
                builder.SetException(ex);
                return;
            }

            state = -2;
            context = null;
            builder.SetResult();
        }

        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            builder.SetStateMachine(stateMachine);
        }
    }

    /// <summary>
    /// Sends a GET to url and returns the HTTP status code with the full body text. The request and
    /// response are held in fields across both awaits and are disposed only when the method
    /// finishes, whether it succeeds or throws.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct FetchTextStateMachine : IAsyncStateMachine
    {
        /// <summary>
        /// Any value other than 0 or 1 starts fresh, 0 resumes after the send, 1 resumes after the
        /// body read, and -2 marks completion.
        /// </summary>
        public int state;
        public AsyncTaskMethodBuilder<LessonPayload> builder;

        public string url;

        public LessonForm owner;

        public CancellationToken cancellation;

        private HttpRequestMessage request;

        private HttpResponseMessage response;
        private ConfiguredTaskAwaitable<HttpResponseMessage>.ConfiguredTaskAwaiter sendAwaiter;

        private ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter readAwaiter;

        void IAsyncStateMachine.MoveNext()
        {
            int currentState = state;
            LessonForm form = owner;
            LessonPayload result;
            try
            {
                // The unsigned cast folds the check for "neither 0 nor 1" into one comparison. -1
                // becomes a huge value and creates the request, while resumes at 0 or 1 reuse the
                // stored request.
                if ((uint)currentState > 1u)
                {
                    request = new HttpRequestMessage(HttpMethod.Get, url);
                }

                try
                {
                    if (currentState != 1)
                    {
                        ConfiguredTaskAwaitable<HttpResponseMessage>.ConfiguredTaskAwaiter responseAwaiter;
                        if (currentState != 0)
                        {
                            // Auth headers are added only when a search session with a non-blank
                            // Token value exists; otherwise the request goes out without them.
                            if (form.activeSearch != null && !string.IsNullOrWhiteSpace(form.activeSearch.Token))
                            {
                                // Two headers carry the token: one with a fixed prefix in front of
                                // it and one with the bare token. TryAddWithoutValidation adds
                                // them without format checks.
                                request.Headers.TryAddWithoutValidation(StringTable.czn(-1881681671), StringTable.czn(-1881681683) + form.activeSearch.Token);
                                request.Headers.TryAddWithoutValidation(StringTable.czn(-1881681701), form.activeSearch.Token);
                            }

                            // ResponseHeadersRead completes once the headers arrive and leaves the
                            // body to the read below. The cancellation token covers only this
                            // send, not the body read.
                            responseAwaiter = form.httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter();
                            if (!responseAwaiter.IsCompleted)
                            {
                                currentState = (state = 0);
                                sendAwaiter = responseAwaiter;
                                builder.AwaitUnsafeOnCompleted(ref responseAwaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            responseAwaiter = sendAwaiter;
                            sendAwaiter = default(ConfiguredTaskAwaitable<HttpResponseMessage>.ConfiguredTaskAwaiter);
                            currentState = (state = -1);
                        }

                        response = responseAwaiter.GetResult();
                    }

                    try
                    {
                        ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter bodyAwaiter;
                        if (currentState != 1)
                        {
                            // After a resume at 0, currentState is -1, so the read starts here. A
                            // resume at 1 skips straight to the saved read awaiter.
                            bodyAwaiter = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter();
                            if (!bodyAwaiter.IsCompleted)
                            {
                                currentState = 1;
                                state = 1;
                                readAwaiter = bodyAwaiter;
                                builder.AwaitUnsafeOnCompleted(ref bodyAwaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            bodyAwaiter = readAwaiter;
                            readAwaiter = default(ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter);
                            currentState = (state = -1);
                        }

                        string body = bodyAwaiter.GetResult();
                        // SendAsync does not throw for error statuses, so a 404 still yields a
                        // payload with StatusCode 404 and the error body.
                        result = new LessonPayload
                        {
                            StatusCode = (int)response.StatusCode,
                            Message = body
                        };
                    }
                    finally
                    {
                        // currentState is 0 or 1 while suspending, so disposal is skipped on the
                        // way out of an await and happens only when the method completes or
                        // throws. Example: suspending at the read sets 1 and keeps both objects,
                        // and the resumed run sets -1 and disposes them.
                        if (currentState < 0 && response != null)
                        {
                            response.Dispose();
                        }
                    }
                }
                finally
                {
                    // The request follows the same rule and is disposed after the response.
                    if (currentState < 0 && request != null)
                    {
                        request.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                state = -2;
                builder.SetException(ex);
                return;
            }

            state = -2;
            builder.SetResult(result);
        }

        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            builder.SetStateMachine(stateMachine);
        }
    }

    private sealed partial class DayGroupPanelBuilder
    {
        public Panel HeaderPanel;
        public DayGroup Model;
        public Panel ContentPanel;
        public bool IsExpanded;
        public Panel ContainerPanel;
        public Label ToggleLabel;
        public Action Changed;
        public LessonForm Owner;

        /// <summary>
        /// Clips the header to a rounded shape built from its current size. Width-1 and Height-1
        /// make the path end on the last pixel, so a 200×40 header gives a 199×39 rectangle at 0,0.
        /// The size is read on every call, so the clip matches only the size at the last call.
        /// </summary>
        internal void ApplyRoundedRegion(object sender, EventArgs e)
        {
            using (var path = LessonForm.CreateRoundedPath(new Rectangle(0, 0, HeaderPanel.Width - 1, HeaderPanel.Height - 1), 10))
            {
                HeaderPanel.Region = new Region(path);
            }
        }

        /// <summary>
        /// Draws the outline one pixel inside the clip, so a 200×40 header gets a 197×37 path at
        /// 1,1 and the 1-pixel pen stays inside the rounded region. The colour is chosen from the
        /// owner's current theme at paint time.
        /// </summary>
        internal void PaintBorder(object sender, PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = LessonForm.CreateRoundedPath(new Rectangle(1, 1, HeaderPanel.Width - 3, HeaderPanel.Height - 3), 10))
            using (var pen = new Pen((Owner.currentTheme == ThemeMode.Dark) ? Color.FromArgb(49, 52, 77) : Color.FromArgb(225, 225, 244), 1f))
            {
                e.Graphics.DrawPath(pen, path);
            }
        }
    }
}
