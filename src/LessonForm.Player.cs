/*
 * Opens a lesson's local video in a player window and wires the per-row buttons of the lesson
 * list. OpenLessonPlayerAsync closes any earlier player, checks the file and the course key, and
 * shows a centered wait window. It then builds the playlist, token and record check before
 * creating and showing a MainForm, handing it the key bytes and zeroing them afterwards.
 * playerWindow is the shared slot for the current player, and the wait window is disposed in the
 * outer finally on every exit after it is created. ItemMenuHandlers binds one lesson row and its
 * control to the owner's actions, with isLoading keeping play clicks from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class LessonForm : Form
{
    /// <summary>
    /// Closes any previously opened player window first, so only one player form is tracked in
    /// playerWindow at a time; failures while closing are ignored so a stale or half-disposed
    /// window cannot block opening the next lesson.
    /// </summary>
    private async Task OpenLessonPlayerAsync(Lesson lesson)
    {
        var context = new PlayerOpenContext();
        context.Owner = this;

        try
        {
            if (playerWindow != null && !playerWindow.IsDisposed)
            {
                // When called from a thread other than the one that created playerWindow, Invoke
                // runs the close on that window's thread and waits for it.
                if (playerWindow.InvokeRequired)
                {
                    playerWindow.Invoke(new Action(LambdaCache.Instance.CloseMainWindow));
                }
                else
                {
                    playerWindow.Close();
                }
            }
        }
        catch
        {
        }

        // The file check comes before the wait window exists, so a missing file only shows a
        // message box.
        string filePath = GetLocalVideoPath(lesson);
        if (!File.Exists(filePath))
        {
            ShowMessageBox(StringTable.czn(-1881680829), StringTable.czn(-1881680500), StringTable.czn(-1881680834));
            return;
        }

        // The access object is checked both for presence and for HasCourseKey() before any dialog
        // is shown, so a refused lesson never flashes the wait window.
        if (activeSearch == null || !activeSearch.HasCourseKey())
        {
            ShowMessageBox(StringTable.czn(-1881680389), StringTable.czn(-1881680596), StringTable.czn(-1881680834));
            return;
        }

        context.Window = CreateWaitDialog();
        try
        {
            Form ownerForm = Parent?.FindForm();
            if (ownerForm != null && !ownerForm.IsDisposed && ownerForm.Visible)
            {
                // Centering example: an owner client area at screen (100, 50) sized 1000 by 600
                // and a 300 by 120 wait window give (100 + 350, 50 + 240) = (450, 290).
                Rectangle bounds = ownerForm.RectangleToScreen(ownerForm.ClientRectangle);
                context.Window.Location = new Point(
                    bounds.Left + (bounds.Width - context.Window.Width) / 2,
                    bounds.Top + (bounds.Height - context.Window.Height) / 2);
                context.Window.Show(ownerForm);
            }
            else
            {
                // Without a visible parent form, the window is centered on the working area of the
                // screen holding this form, which excludes the taskbar.
                Rectangle area = Screen.FromControl(this).WorkingArea;
                context.Window.Location = new Point(
                    area.Left + (area.Width - context.Window.Width) / 2,
                    area.Top + (area.Height - context.Window.Height) / 2);
                context.Window.Show();
            }

            // Refresh paints the wait window at once. Task.Yield then hands control back to the
            // message loop before the playlist and token work runs on the UI thread.
            context.Window.Refresh();
            await Task.Yield();

            List<MainForm.FileItem> playlist = BuildPlaylist(filePath);
            string token = ResolveStoredToken();
            // Returns from here and from the record check below still pass through the outer
            // finally, so the wait window is disposed.
            if (string.IsNullOrWhiteSpace(token))
            {
                ShowMessageBox(StringTable.czn(-1881680613), StringTable.czn(-1881680328), StringTable.czn(-1881680834));
                return;
            }

            if (!TimeRecordHelper.BuildRecord().cxe())
            {
                ShowMessageBox(StringTable.czn(-1881680355), StringTable.czn(-1881679906), StringTable.czn(-1881680834));
                return;
            }

            // A new Guid per call gives every player window a distinct title.
            string title = string.Concat(StringTable.czn(-1881680075), Guid.NewGuid().ToString(StringTable.czn(-1881680103)));
            try
            {
                // Logging is best effort, so any exception from it is swallowed and cannot stop
                // the player from opening.
                Logger.LogEvent(StringTable.czn(-1881680111), new Dictionary<string, object>
                {
                    [StringTable.czn(-1881680015)] = Path.GetFileName(filePath)
                });
            }
            catch
            {
            }

            context.CurrentWindow = new MainForm(playlist, 0);
            // playerWindow points at the new player before it is shown, so the next call can close
            // it; the catch below clears it again if setup fails.
            playerWindow = context.CurrentWindow;
            context.CurrentWindow.Shown += context.CloseIfOpen;
            context.CurrentWindow.FormClosed += context.OnFormClosed;

            try
            {
                context.CurrentWindow.SetTitleText(title);
                context.CurrentWindow.SetSubtitleText(token);
                context.CurrentWindow.SetChannelCode(activeSearch?.Token);
                context.CurrentWindow.SetImaxPending(true);
                context.CurrentWindow.StartPosition = FormStartPosition.CenterScreen;
                context.CurrentWindow.ShowInTaskbar = true;
                // Show returns without waiting for the player to close, and the yield lets the
                // player paint before StoreKeyAsync starts.
                context.CurrentWindow.Show();
                await Task.Yield();

                byte[] secret = null;
                try
                {
                    // The byte array is only requested when HasCourseKey() is true; otherwise null
                    // is passed on to StoreKeyAsync.
                    secret = activeSearch?.HasCourseKey() ?? false ? activeSearch.GetCourseKey() : null;
                    // The finally below clears the array once this await finishes or throws, so
                    // StoreKeyAsync must be done with these bytes by then.
                    await context.CurrentWindow.StoreKeyAsync(filePath, secret, activeSearch?.Token);
                }
                finally
                {
                    try
                    {
                        if (secret != null)
                        {
                            Array.Clear(secret, 0, secret.Length);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
                // On any setup failure the half-built player is disposed and the exception is
                // rethrown; playerWindow is only cleared if nothing replaced it meanwhile.
                context.CurrentWindow.Dispose();
                if (playerWindow == context.CurrentWindow)
                {
                    playerWindow = null;
                }
                // The bare throw keeps the original stack trace, and the outer finally still
                // disposes the wait window before the exception leaves the method.
                throw;
            }
        }
        finally
        {
            context.Window?.Dispose();
        }
    }

    private sealed class ItemMenuHandlers
    {
        public PlaybackControl Button;
        public Lesson Row;
        public DayGroupPanelBuilder Context;

        internal async void OnPlayClicked(object sender, EventArgs e)
        {
            // isLoading lives on the owner form, so while one row is playing, a click on any row's
            // play button returns at once. The flag is reset in finally even if PlayItemAsync
            // throws.
            if (Context.Owner.isLoading)
            {
                return;
            }

            Context.Owner.isLoading = true;
            Button.Enabled = false;
            Button.UseWaitCursor = true;
            try
            {
                await Context.Owner.PlayItemAsync(Row);
            }
            finally
            {
                Context.Owner.isLoading = false;
                // The button is only re-enabled if it has not been disposed during the await.
                if (!Button.IsDisposed)
                {
                    Button.Enabled = true;
                    Button.UseWaitCursor = false;
                }
            }
        }

        internal async void OnDownloadClicked(object sender, EventArgs e)
        {
            await Context.Owner.DownloadItemAsync(Row, Button);
        }

        internal async void OnAttachmentClicked(object sender, EventArgs e)
        {
            await Context.Owner.OpenAttachmentAsync(Button, Row);
        }

        internal void OnSeenChanged(object sender, EventArgs e)
        {
            StoreItemState();
        }

        internal void OnNoteChanged(object sender, EventArgs e)
        {
            StoreItemState();
        }

        /// <summary>
        /// Seen and note are written together as one NoteState under Row.Index, so a change to
        /// either field stores the current value of both. The cache is then saved and the sections
        /// redrawn with RefreshSections(false).
        /// </summary>
        private void StoreItemState()
        {
            JsonCache cache = Context.Owner.noteStates;
            var state = new NoteState();
            state.Seen = Button.GetSeen();
            state.Note = Button.GetNote();
            cache.Set(Row.Index, state);
            Context.Owner.noteStates.Save();
            Context.Owner.RefreshSections(false);
        }
    }

    private sealed class LessonPayload
    {
        public int StatusCode;
        public string Message;
    }

    private struct DpiState
    {
        public float Factor;
    }

    private struct OwnerInfo
    {
        public bool IsPlayerOpen;
        public LessonForm Owner;
    }

    private struct LayoutMetrics
    {
        public int LessonCount;
        public int SeenCount;
        public int TotalSeconds;
        public double WatchedSeconds;
    }

    private struct RawPayload
    {
        public JsonElement Json;
    }

    private struct ItemContext
    {
        public ThemeMode Theme;
        public LessonForm OwnerForm;
    }
}
