/*
 * Restyles the form for light or dark mode, moves the highlight between entry cards, fills the
 * backdrop panel with either a centered notice or an embedded LessonForm, and loads the course
 * list. SelectPanel tracks the highlighted card in selectedCard and the embedded lesson in
 * openLessonForm. It closes and disposes the old lesson and clears backdropPanel before adding new
 * content. ApplyTheme stores the mode in theme, which SelectPanel later reads to color its notice
 * text. LoadCoursesAsync keeps the newest license per course, fetches and saves entries, drops one
 * media type along with its licenses, then fills the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class MainForm3 : Form
{
	protected override void OnLoad(EventArgs e)
	{
		base.OnLoad(e);
	}

	/// <summary>
	/// Any mode other than Light takes the dark path after the early return. The light path never
	/// touches brandLabel, logoPicture or the selected card's labels, so they keep whatever colors
	/// they had. Both paths give the accent buttons the same purple and white and reset each
	/// button's Tag to null.
	/// </summary>
	public void ApplyTheme(ThemeMode mode)
	{
		theme = mode;
		if (mode == ThemeMode.Light)
		{
			if (sidebarPanel != null)
			{
				sidebarPanel.BackColor = System.Drawing.Color.FromArgb(250, 249, 254);
			}
			if (bodyPanel != null)
			{
				bodyPanel.BackColor = System.Drawing.Color.FromArgb(237, 241, 253);
			}
			if (backdropPanel != null)
			{
				backdropPanel.BackColor = System.Drawing.Color.White;
			}
			if (detailLabel != null)
			{
				detailLabel.ForeColor = System.Drawing.Color.White;
			}
			if (titleLabel != null)
			{
				titleLabel.ForeColor = System.Drawing.Color.White;
			}
			if (descriptionLabel != null)
			{
				descriptionLabel.ForeColor = System.Drawing.Color.White;
			}
			if (authorLabel != null)
			{
				authorLabel.ForeColor = System.Drawing.Color.White;
			}
			if (firstValueLabel != null)
			{
				firstValueLabel.ForeColor = System.Drawing.Color.White;
			}
			if (fileCountLabel != null)
			{
				fileCountLabel.ForeColor = System.Drawing.Color.White;
			}
			if (minutesLabel != null)
			{
				minutesLabel.ForeColor = System.Drawing.Color.White;
			}
			if (captionLabel != null)
			{
				captionLabel.ForeColor = System.Drawing.Color.White;
			}
			if (listPanel != null)
			{
				listPanel.BackColor = System.Drawing.Color.FromArgb(245, 246, 252);
			}
			if (listCaptionLabel != null)
			{
				listCaptionLabel.ForeColor = System.Drawing.Color.FromArgb(90, 90, 90);
			}
			if (accentButtonTwo != null)
			{
				accentButtonTwo.BackColor = System.Drawing.Color.FromArgb(91, 77, 208);
				// The light path ends after the panels without calling Invalidate on the accent
				// buttons; only the dark path does that.
				accentButtonTwo.Tag = null;
			}
			if (accentButtonThree != null)
			{
				accentButtonThree.BackColor = System.Drawing.Color.FromArgb(91, 77, 208);
				accentButtonThree.Tag = null;
			}
			if (accentButtonOne != null)
			{
				accentButtonOne.BackColor = System.Drawing.Color.FromArgb(91, 77, 208);
				accentButtonOne.Tag = null;
			}
			if (accentButtonTwo != null)
			{
				accentButtonTwo.ForeColor = System.Drawing.Color.White;
			}
			if (accentButtonThree != null)
			{
				accentButtonThree.ForeColor = System.Drawing.Color.White;
			}
			if (accentButtonOne != null)
			{
				accentButtonOne.ForeColor = System.Drawing.Color.White;
			}
			if (statsPanel != null)
			{
				statsPanel.BackColor = System.Drawing.Color.Transparent;
			}
			if (ringPanel != null)
			{
				ringPanel.BackColor = System.Drawing.Color.Transparent;
			}
			return;
		}
		if (sidebarPanel != null)
		{
			sidebarPanel.BackColor = System.Drawing.Color.FromArgb(15, 23, 42);
		}
		if (backdropPanel != null)
		{
			backdropPanel.BackColor = System.Drawing.Color.FromArgb(17, 24, 39);
		}
		if (bodyPanel != null)
		{
			bodyPanel.BackColor = System.Drawing.Color.FromArgb(17, 24, 39);
		}
		if (brandLabel != null)
		{
			brandLabel.ForeColor = System.Drawing.Color.White;
			brandLabel.BackColor = System.Drawing.Color.Transparent;
		}
		if (detailLabel != null)
		{
			detailLabel.ForeColor = System.Drawing.Color.FromArgb(226, 232, 240);
		}
		if (titleLabel != null)
		{
			titleLabel.ForeColor = System.Drawing.Color.White;
		}
		if (descriptionLabel != null)
		{
			descriptionLabel.ForeColor = System.Drawing.Color.White;
		}
		if (authorLabel != null)
		{
			authorLabel.ForeColor = System.Drawing.Color.White;
		}
		if (firstValueLabel != null)
		{
			firstValueLabel.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
		}
		if (fileCountLabel != null)
		{
			fileCountLabel.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
		}
		if (minutesLabel != null)
		{
			minutesLabel.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
		}
		if (captionLabel != null)
		{
			captionLabel.ForeColor = System.Drawing.Color.White;
		}
		if (statsPanel != null)
		{
			statsPanel.BackColor = System.Drawing.Color.Transparent;
		}
		if (ringPanel != null)
		{
			ringPanel.BackColor = System.Drawing.Color.Transparent;
		}
		if (logoPicture != null)
		{
			logoPicture.BackColor = System.Drawing.Color.Transparent;
		}
		if (listPanel != null)
		{
			listPanel.BackColor = System.Drawing.Color.FromArgb(15, 23, 42);
		}
		if (listCaptionLabel != null)
		{
			listCaptionLabel.ForeColor = System.Drawing.Color.FromArgb(226, 232, 240);
		}
		if (accentButtonTwo != null)
		{
			accentButtonTwo.BackColor = System.Drawing.Color.FromArgb(91, 77, 208);
			accentButtonTwo.Tag = null;
		}
		if (accentButtonThree != null)
		{
			accentButtonThree.BackColor = System.Drawing.Color.FromArgb(91, 77, 208);
			accentButtonThree.Tag = null;
		}
		if (accentButtonOne != null)
		{
			accentButtonOne.BackColor = System.Drawing.Color.FromArgb(91, 77, 208);
			accentButtonOne.Tag = null;
		}
		if (accentButtonTwo != null)
		{
			accentButtonTwo.ForeColor = System.Drawing.Color.White;
		}
		if (accentButtonThree != null)
		{
			accentButtonThree.ForeColor = System.Drawing.Color.White;
		}
		if (accentButtonOne != null)
		{
			accentButtonOne.ForeColor = System.Drawing.Color.White;
		}
		// This code runs only when mode is not Light, so the conditional yields White for Dark and
		// defaultForeColor for any other value.
		if (selectedCard != null)
		{
			foreach (Control menuControl in selectedCard.Controls)
			{
				if (menuControl.Tag as string == StringTable.czn(-1881728820))
				{
					menuControl.ForeColor = ((mode == ThemeMode.Dark) ? System.Drawing.Color.White : defaultForeColor);
				}
			}
		}
		// Repaints the accent buttons so their new colors show at once.
		accentButtonTwo?.Invalidate();
		accentButtonThree?.Invalidate();
		accentButtonOne?.Invalidate();
	}

	/// <summary>
	/// BeginInvoke posts UpdateScrollThumb to the message queue, so it runs after the scroll
	/// message has finished and the panel's scroll position has changed.
	/// </summary>
	private void OnPanelScroll(object sender, System.Windows.Forms.ScrollEventArgs e)
	{
		BeginInvoke(new System.Action(UpdateScrollThumb));
	}

	private void OnPanelMouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
	{
		BeginInvoke(new System.Action(UpdateScrollThumb));
	}

	/// <summary>
	/// Multiplies every font in the control tree by scale.Scale, so 9pt at 1.5 becomes 13.5pt.
	/// Calling it a second time compounds the factor. The scale is passed by ref but never changed.
	/// </summary>
	private static void ScaleFonts(Control target, ref DpiScale scale)
	{
		if (target.Font != null)
		{
			float emSize = target.Font.Size * scale.Scale;
			target.Font = new System.Drawing.Font(target.Font.FontFamily, emSize, target.Font.Style, target.Font.Unit);
		}
		foreach (Control control in target.Controls)
		{
			ScaleFonts(control, ref scale);
		}
	}

	/// <summary>
	/// Null text is matched as an empty string. With no match the result is int.MaxValue, which is
	/// larger than any parsed value. int.Parse throws if the matched text is outside int's range.
	/// </summary>
	internal static int ParseLeadingNumber(string text)
	{
		Match match = global::System.Text.RegularExpressions.Regex.Match(text ?? string.Empty, StringTable.czn(-1881679630));
		if (!match.Success)
		{
			return int.MaxValue;
		}
		return int.Parse(match.Value);
	}

	/// <summary>
	/// This is async void, so an exception outside its try blocks goes to the UI thread's handler.
	/// The highlight moves first, details are shown next, and only then is the backdrop replaced,
	/// either by a notice or, after the access checks, by a lesson form.
	/// </summary>
	private async void SelectPanel(Panel panel)
	{
		if (panel == null)
		{
			return;
		}
		if (selectedCard != null)
		{
			selectedCard.Invalidate();
			// Dims the old card's tagged labels and hides its two tagged marker controls, which
			// undoes what the loop below sets.
			foreach (Control item in selectedCard.Controls)
			{
				string tag = item.Tag as string;
				if (tag == StringTable.czn(-1881728820))
				{
					item.ForeColor = System.Drawing.Color.FromArgb(185, 192, 210);
					// A Label gets a new Regular font only if it has a font and that font is not
					// already Regular.
					if (item is System.Windows.Forms.Label { Font: var font } label && font != null && font.Style != System.Drawing.FontStyle.Regular)
					{
						label.Font = new System.Drawing.Font(label.Font, System.Drawing.FontStyle.Regular);
					}
				}
				else if (tag == StringTable.czn(-1881728962))
				{
					item.Visible = false;
				}
				else if (tag == StringTable.czn(-1881728987))
				{
					item.Visible = false;
				}
			}
		}
		// The new panel becomes the current one before its tag is read, so selectedCard always refers
		// to the highlighted entry.
		selectedCard = panel;
		selectedCard.Invalidate();
		foreach (Control selected in selectedCard.Controls)
		{
			string selectedTag = selected.Tag as string;
			if (selectedTag == StringTable.czn(-1881728820))
			{
				selected.ForeColor = System.Drawing.Color.White;
				// Each selection creates a new Bold font; the reset loop above turns it back to
				// Regular when the card is no longer selected.
				selected.Font = new System.Drawing.Font(selected.Font, System.Drawing.FontStyle.Bold);
			}
			else if (selectedTag == StringTable.czn(-1881728962))
			{
				selected.Visible = true;
			}
			else if (selectedTag == StringTable.czn(-1881728987))
			{
				selected.Visible = true;
			}
		}
		// If the card's Tag is not a BannerRecord, entry is null, ShowDetails receives null, and
		// mediaType becomes an empty string.
		BannerRecord entry = selectedCard.Tag as BannerRecord;
		ShowDetails(entry);
		string mediaType = entry?.MediaType?.Trim().ToLowerInvariant() ?? string.Empty;
		if (DynamicCalls.InvokeFlag(mediaType))
		{
			// Close and Dispose are tried separately, so a failing Close still leads to a Dispose
			// attempt. The reference is cleared either way.
			if (openLessonForm != null && !openLessonForm.IsDisposed)
			{
				try
				{
					openLessonForm.Close();
				}
				catch
				{
				}
				try
				{
					openLessonForm.Dispose();
				}
				catch
				{
				}
			}
			openLessonForm = null;
			ClearAndDispose(backdropPanel);
			Panel noticePanel = new Panel
			{
				Dock = System.Windows.Forms.DockStyle.Fill,
				BackColor = System.Drawing.Color.Transparent
			};
			// The notice is drawn right-to-left and centered. Its color follows the stored theme:
			// white in Dark, dark gray otherwise.
			global::System.Windows.Forms.Label noticeLabel = new global::System.Windows.Forms.Label
			{
				AutoSize = false,
				Dock = System.Windows.Forms.DockStyle.Fill,
				TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
				RightToLeft = System.Windows.Forms.RightToLeft.Yes,
				Font = new System.Drawing.Font(StringTable.czn(-1881688559), 12f),
				ForeColor = ((theme == ThemeMode.Dark) ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(60, 60, 60)),
				Text = DynamicCalls.InvokeText(mediaType)
			};
			noticePanel.Controls.Add(noticeLabel);
			backdropPanel.Controls.Add(noticePanel);
		}
		else
		{
			// Because && short-circuits, EnsureSessionAsync is awaited only when
			// AccessPolicy.baw() is false. If it returns false, the method stops here: details are
			// already shown, but the previous lesson stays in the backdrop.
			if (!AccessPolicy.baw() && !(await EnsureSessionAsync()))
			{
				return;
			}
			// A failure while creating the folder is swallowed so that the lesson still opens.
			if (!AccessPolicy.baw() && entry != null && !string.IsNullOrWhiteSpace(entry.Title))
			{
				try
				{
					await CreateCourseFolderAsync(entry.Title);
				}
				catch
				{
				}
			}
			// Called without await, so the lesson form below is built without waiting for it.
			LoadItemDetailsAsync(entry);
			if (entry != null && !string.IsNullOrWhiteSpace(entry.Title))
			{
				try
				{
					if (openLessonForm != null && !openLessonForm.IsDisposed)
					{
						try
						{
							openLessonForm.Close();
						}
						catch
						{
						}
						try
						{
							openLessonForm.Dispose();
						}
						catch
						{
						}
					}
					openLessonForm = null;
					ClearAndDispose(backdropPanel);
					// TopLevel must be false here, because adding a top-level Form to a panel's
					// Controls throws in WinForms.
					LessonForm lessonForm = new LessonForm(entry.Title, entry.Url)
					{
						TopLevel = false,
						FormBorderStyle = System.Windows.Forms.FormBorderStyle.None,
						Dock = System.Windows.Forms.DockStyle.Fill,
						WindowState = System.Windows.Forms.FormWindowState.Normal
					};
					backdropPanel.Controls.Add(lessonForm);
					// Stored so the next selection can close and dispose this form before it
					// replaces it.
					openLessonForm = lessonForm;
					lessonForm.Show();
				}
				catch (System.Exception ex)
				{
					// The message becomes the exception message, then a separator, then the inner
					// exception's full ToString when an inner exception exists.
					string text = ex.Message;
					if (ex.InnerException != null)
					{
						text = text + StringTable.czn(-1881681303) + ex.InnerException?.ToString();
					}
					System.Windows.Forms.MessageBox.Show(StringTable.czn(-1881729002) + text, StringTable.czn(-1881679705), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
				}
			}
		}
	}

	/// <summary>
	/// Does nothing unless all three controls are non-null. The row width comes from statsPanel.
	/// Labels are reparented only when they are not already in rowPanel.
	/// </summary>
	private void LayoutRow(Panel rowPanel, System.Windows.Forms.Label nameLabel, System.Windows.Forms.Label valueLabel, int index, ref LayoutContext layout)
	{
		if (rowPanel != null && nameLabel != null && valueLabel != null)
		{
			int highDpiShift = (layout.IsHighDpi ? 24 : 0);
			// Rows are stacked at a fixed pitch: y = RowsTop + index * RowHeight. For example,
			// RowsTop 10, RowHeight 30 and index 2 give y = 70.
			int y = layout.RowsTop + index * layout.RowHeight;
			rowPanel.Location = new System.Drawing.Point(0, y);
			rowPanel.Size = new System.Drawing.Size(statsPanel.Width, layout.RowHeight);
			rowPanel.Invalidate();
			if (nameLabel.Parent != rowPanel)
			{
				rowPanel.Controls.Add(nameLabel);
			}
			if (valueLabel.Parent != rowPanel)
			{
				rowPanel.Controls.Add(valueLabel);
			}
			nameLabel.BackColor = System.Drawing.Color.Transparent;
			valueLabel.BackColor = System.Drawing.Color.Transparent;
			// The name is right-aligned against a 23px margin (5 + 18). With a row 300px wide and
			// text 80px wide, x = 197, or 221 when layout.IsHighDpi adds 24.
			int nameRight = rowPanel.Width - 5 - 18;
			int width = System.Windows.Forms.TextRenderer.MeasureText(nameLabel.Text, nameLabel.Font).Width;
			int x = nameRight - width + highDpiShift;
			// The label is centered vertically: a row of 30 and a label height of 20 give a top of
			// 5.
			nameLabel.Location = new System.Drawing.Point(x, (layout.RowHeight - nameLabel.Height) / 2);
			// The value column starts 8px past layout.ValueLeft and uses a fixed width, with its
			// text left-aligned.
			int valueLeft = layout.ValueLeft + 8;
			valueLabel.Width = layout.ValueWidth;
			valueLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			valueLabel.Location = new System.Drawing.Point(valueLeft, (layout.RowHeight - valueLabel.Height) / 2);
			// Brings both labels to the top of rowPanel's z-order so no other child covers them.
			nameLabel.BringToFront();
			valueLabel.BringToFront();
		}
	}

	private void OnBodyPanelResize(object sender, EventArgs e)
	{
		// Re-centers the overlay every time the body panel changes size.
		CenterOverlay();
	}

	/// <summary>
	/// A null result from EnumerateLicenses becomes an empty list. Grouping by course id and taking
	/// the newest per group leaves one license per course: two licenses for the same course yield
	/// one. The result is ordered by slug, ignoring case. cacheRoot is set before the fetch.
	/// </summary>
	private async Task LoadCoursesAsync()
	{
		try
		{
			string storeRoot = CourseTokenStore.GetStoreRoot();
			cacheRoot = storeRoot;
			List<CourseSession> list = CourseTokenStore.EnumerateLicenses()?.ToList() ?? new List<CourseSession>();
			licenses = list.GroupBy(DelegateCache.Instance.GetCourseId).Select(DelegateCache.Instance.SelectNewest).OrderBy(DelegateCache.Instance.GetSlug, global::System.StringComparer.OrdinalIgnoreCase)
				.ToList();
			List<BannerRecord> entries = await FetchItemsAsync(storeRoot, licenses);
			// The summary file and the saved items are written before the filtered entries are
			// removed, so both still include those entries.
			WriteSummaryFile(entries, storeRoot);
			await SaveItemsAsync(entries);
			// ToList takes a copy, so entries.Remove does not change the sequence being looped
			// over. Each matching entry's Width is passed as the license id to remove.
			foreach (BannerRecord group in entries.Where((BannerRecord f) => string.Equals(f.MediaType, StringTable.czn(-1881727285), System.StringComparison.OrdinalIgnoreCase)).ToList())
			{
				CourseTokenStore.RemoveLicenseById(group.Width);
				entries.Remove(group);
			}
			PopulateEntryList(entries);
			PrepareLaunch(entries);
			// The warm-up starts only when AccessPolicy.baw() is false, the same condition that
			// decides the session check in SelectPanel.
			if (!AccessPolicy.baw())
			{
				WarmUpDecryption(entries);
			}
		}
		catch (System.Exception ex)
		{
			// An exception at any step shows this box and stops the load, so the list is not
			// populated.
			System.Windows.Forms.MessageBox.Show(StringTable.czn(-1881727116) + ex.Message, StringTable.czn(-1881728847), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
		}
	}

	/// <summary>
	/// The using block disposes the dialog before the refresh. RefreshAsync runs only when the
	/// result is OK, and because the method is async void, its exceptions go to the UI thread's
	/// handler.
	/// </summary>
	private async void ConfirmAndRefresh()
	{
		System.Windows.Forms.DialogResult result;
		using (PromptDialog dialog = new PromptDialog())
		{
			dialog.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			result = dialog.ShowDialog(this);
		}
		if (result == System.Windows.Forms.DialogResult.OK)
		{
			await RefreshAsync();
		}
	}
}
