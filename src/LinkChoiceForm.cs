/*
 * A right-to-left dialog shows a title, a message and a close button, plus up to two link buttons
 * that open http or https addresses in the default browser. AddLinkButtons filters the links,
 * enlarges the form and places the buttons. Each button holds a LinkButtonContext whose click
 * handler calls back into OpenLink. Ctrl+G opens a DateInputDialog; on OK the date is stored, the
 * form closes with OK, and callers read the date through GetChosenDate. The close button ends the
 * form with Cancel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

public sealed class LinkChoiceForm : Form
{
	/// <summary>
	/// Stays default(DateTime) unless the Ctrl+G dialog was confirmed.
	/// </summary>
	private DateTime chosenDate;

	private IContainer components;

	private Panel contentPanel;

	private Button closeButton;

	private Label messageLabel;

	private Label titleLabel;

	public LinkChoiceForm(string message, string title, params (string label, string url)[] links)
	{
		InitializeComponent();
		Text = title;
		titleLabel.Text = title;
		messageLabel.Text = message;
		ApplyTheme();
		AddLinkButtons(links);
		KeyDown += HandleKeyDown;
		closeButton.Click += delegate
		{
			base.DialogResult = DialogResult.Cancel;
			Close();
		};
	}

	public DateTime GetChosenDate()
	{
		return this.chosenDate;
	}

	private void SetChosenDate(DateTime date)
	{
		chosenDate = date;
	}

	private void AddLinkButtons((string label, string url)[] links)
	{
		List<(string, string)> list = new List<(string, string)>();
		if (links != null)
		{
			foreach (var (label, url) in links)
			{
				// Only the first two usable links are kept. Entries with a blank url are skipped
				// and not counted, so for three links where the first has an empty url, the second
				// and third are used.
				if (list.Count >= 2)
				{
					break;
				}
				if (!string.IsNullOrWhiteSpace(url))
				{
					// A blank label falls back to a text from StringTable.
					list.Add((string.IsNullOrWhiteSpace(label) ? StringTable.czn(-1881674544) : label, url));
				}
			}
		}
		// With no usable link the form keeps its designer layout of 437x203, with the close button
		// at y=123.
		if (list.Count == 0)
		{
			return;
		}
		// Both heights grow by 56 (203→259, 179→235), which makes room for the link row at y=121
		// and moves the close button from y=123 to y=179.
		ClientSize = new Size(437, 259);
		contentPanel.Size = new Size(413, 235);
		messageLabel.Size = new Size(362, 52);
		closeButton.Location = new Point(86, 179);
		if (list.Count == 1)
		{
			Button singleButton = CreateLinkButton(list[0], new Point(86, 121), new Size(240, 40));
			contentPanel.Controls.Add(singleButton);
			singleButton.BringToFront();
		}
		else
		{
			// Two 174-wide buttons at x=24 and x=212 leave a 14-pixel gap between them
			// (24+174=198).
			Button firstButton = CreateLinkButton(list[0], new Point(212, 121), new Size(174, 40));
			Button secondButton = CreateLinkButton(list[1], new Point(24, 121), new Size(174, 40));
			contentPanel.Controls.Add(firstButton);
			contentPanel.Controls.Add(secondButton);
			firstButton.BringToFront();
			secondButton.BringToFront();
		}
		// Raises the close button above the labels in the panel's z-order, as BringToFront does
		// for the link buttons above.
		closeButton.BringToFront();
	}

	private Button CreateLinkButton((string label, string url) link, Point location, Size size)
	{
		// Captures this form and the link, so the click handler can reach the private OpenLink.
		LinkButtonContext context = new LinkButtonContext();
		context.Owner = this;
		context.Link = link;
		Button button = new Button();
		button.Cursor = Cursors.Hand;
		button.FlatStyle = FlatStyle.Flat;
		button.Font = new Font(StringTable.czn(-1881688559), 8.5f);
		button.BackColor = Color.FromArgb(242, 238, 255);
		button.ForeColor = Color.FromArgb(88, 48, 190);
		button.Location = location;
		button.Size = size;
		button.Text = context.Link.label;
		button.UseVisualStyleBackColor = false;
		button.Tag = context.Link.url;
		button.FlatAppearance.BorderSize = 1;
		button.FlatAppearance.BorderColor = Color.FromArgb(145, 105, 248);
		button.FlatAppearance.MouseOverBackColor = Color.FromArgb(230, 222, 255);
		button.FlatAppearance.MouseDownBackColor = Color.FromArgb(218, 207, 255);
		button.Click += context.HandleLinkClick;
		return button;
	}

	private void OpenLink(string url)
	{
		try
		{
			// Relative urls and schemes other than http or https are thrown into the catch, so
			// they get the same warning as a failed launch.
			if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
			{
				throw new InvalidOperationException();
			}
			// UseShellExecute lets the operating system open the url with its default handler.
			Process.Start(new ProcessStartInfo
			{
				FileName = uri.AbsoluteUri,
				UseShellExecute = true
			});
		}
		catch
		{
			MessageBox.Show(this, StringTable.czn(-1881674579), StringTable.czn(-1881674544), MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
	}

	private void HandleKeyDown(object sender, KeyEventArgs e)
	{
		// Works from any focused child control because KeyPreview is set in InitializeComponent.
		if (!e.Control || e.KeyCode != Keys.G)
		{
			return;
		}
		using DateInputDialog dialog = new DateInputDialog();
		// If the date dialog is cancelled, this form stays open and the stored date is unchanged.
		if (dialog.ShowDialog(this) == DialogResult.OK)
		{
			SetChosenDate(dialog.GetSelectedDate());
			base.DialogResult = DialogResult.OK;
			Close();
		}
	}

	private void ApplyTheme()
	{
		BackColor = Color.FromArgb(250, 249, 254);
		titleLabel.ForeColor = Color.FromArgb(30, 41, 59);
		messageLabel.ForeColor = Color.FromArgb(71, 85, 105);
		closeButton.BackColor = Color.FromArgb(97, 130, 246);
		closeButton.ForeColor = Color.White;
		closeButton.FlatAppearance.BorderSize = 0;
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		contentPanel = new Panel();
		closeButton = new Button();
		messageLabel = new Label();
		titleLabel = new Label();
		contentPanel.SuspendLayout();
		SuspendLayout();
		contentPanel.BackColor = Color.White;
		contentPanel.Controls.Add(closeButton);
		contentPanel.Controls.Add(messageLabel);
		contentPanel.Controls.Add(titleLabel);
		contentPanel.Location = new Point(12, 12);
		contentPanel.Name = StringTable.czn(-1881673399);
		contentPanel.Size = new Size(413, 179);
		contentPanel.TabIndex = 0;
		closeButton.Cursor = Cursors.Hand;
		closeButton.FlatStyle = FlatStyle.Flat;
		closeButton.Font = new Font(StringTable.czn(-1881688559), 9f);
		closeButton.Location = new Point(86, 123);
		closeButton.Name = StringTable.czn(-1881673401);
		closeButton.Size = new Size(240, 40);
		closeButton.TabIndex = 2;
		closeButton.Text = StringTable.czn(-1881680834);
		closeButton.UseVisualStyleBackColor = false;
		messageLabel.Font = new Font(StringTable.czn(-1881688559), 9f);
		messageLabel.Location = new Point(24, 57);
		messageLabel.Name = StringTable.czn(-1881689871);
		messageLabel.Size = new Size(362, 46);
		messageLabel.TabIndex = 1;
		messageLabel.Text = StringTable.czn(-1881673037);
		messageLabel.TextAlign = ContentAlignment.MiddleCenter;
		titleLabel.Font = new Font(StringTable.czn(-1881688559), 10f, FontStyle.Bold);
		titleLabel.Location = new Point(24, 18);
		titleLabel.Name = StringTable.czn(-1881688271);
		titleLabel.Size = new Size(362, 28);
		titleLabel.TabIndex = 0;
		titleLabel.Text = StringTable.czn(-1881673055);
		titleLabel.TextAlign = ContentAlignment.MiddleCenter;
		base.AutoScaleDimensions = new SizeF(6f, 17f);
		base.AutoScaleMode = AutoScaleMode.Font;
		BackColor = Color.FromArgb(250, 249, 254);
		base.ClientSize = new Size(437, 203);
		base.Controls.Add(contentPanel);
		Font = new Font(StringTable.czn(-1881688559), 8.25f);
		base.FormBorderStyle = FormBorderStyle.FixedDialog;
		KeyPreview = true;
		base.MaximizeBox = false;
		base.MinimizeBox = false;
		base.Name = StringTable.czn(-1881673078);
		RightToLeft = RightToLeft.Yes;
		RightToLeftLayout = true;
		base.StartPosition = FormStartPosition.CenterParent;
		Text = StringTable.czn(-1881673055);
		contentPanel.ResumeLayout(false);
		ResumeLayout(false);
	}

	private sealed class LinkButtonContext
	{
		public LinkChoiceForm Owner;

		public (string label, string url) Link;

		internal void HandleLinkClick(object sender, EventArgs e)
		{
			Owner.OpenLink(Link.url);
		}
	}
}
