/*
 * Lays out and paints a form's sidebar and body panel. The footer icon and the logo are swapped in
 * as fresh images, and the old image is disposed only after the new one is assigned. LayoutAll
 * places the header, the primary button, the entry list and the footer from the sidebar's size.
 * The order matters because each step reads the Bottom of the control placed before it.
 * ApplyScaledLayout stacks the stats rows, the progress ring and the caption under the logo. The
 * entry list is scrolled by a custom bar: its paint and mouse handlers use the same thumb maths,
 * and the drag handlers share the isDragging and dragOffset fields.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

public sealed partial class MainForm3 : Form
{
	private void RenderFooterImage()
	{
		if (footerIcon == null)
		{
			return;
		}
		try
		{
			// The resource is cloned so that this method owns a copy it can dispose in the finally
			// block, after it has been drawn onto the new bitmap.
			Image image = (Image)ImageResources.ResourceBitmap35().Clone();
			try
			{
				Bitmap bitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
				using (Graphics graphics = Graphics.FromImage(bitmap))
				{
					graphics.SmoothingMode = SmoothingMode.AntiAlias;
					// A new ColorMatrix is the identity, and Matrix33 = 1 keeps alpha at full
					// scale. The draw therefore copies the image into a 32bpp ARGB bitmap with its
					// colours and transparency unchanged.
					ColorMatrix colorMatrix = new ColorMatrix();
					colorMatrix.Matrix33 = 1f;
					using (ImageAttributes imageAttributes = new ImageAttributes())
					{
						imageAttributes.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
						graphics.DrawImage(image, new Rectangle(0, 0, bitmap.Width, bitmap.Height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, imageAttributes);
					}
				}
				// The new image is assigned before the old one is disposed, so the control never
				// holds a disposed image. An exception before the assignment is swallowed and
				// leaves the current image showing.
				Image oldImage = footerIcon.Image;
				footerIcon.Image = bitmap;
				oldImage?.Dispose();
			}
			finally
			{
				image.Dispose();
			}
		}
		catch
		{
		}
	}

	private void UpdateLogo()
	{
		if (logoPicture == null)
		{
			return;
		}
		try
		{
			// The PictureBox gets its own clone, which the next call disposes as oldImage.
			Image image = (Image)((theme == ThemeMode.Light) ? ImageResources.ResourceBitmap30() : ImageResources.ResourceBitmap30()).Clone();
			Image oldImage = logoPicture.Image;
			logoPicture.Image = image;
			oldImage?.Dispose();
		}
		catch
		{
		}
		// The logo is centred across bodyPanel at the top. It must be placed before
		// ApplyScaledLayout, which positions the stats panel from logoPicture.Bottom.
		logoPicture.Location = new Point((bodyPanel.Width - logoPicture.Width) / 2, 0);
		ApplyScaledLayout();
	}

	private void OnFormResize(object sender, EventArgs e)
	{
		LayoutAll();
	}

	private void LayoutAll()
	{
		CenterHeaderFlow();
		CenterPrimaryButton();
		LayoutEntryList();
		LayoutFooter();
	}

	private void CenterHeaderFlow()
	{
		if (headerFlowPanel == null || sidebarPanel == null)
		{
			return;
		}
		// The header is centred horizontally at a fixed top of 35 px. For example, a 260 px
		// sidebar and a 200 px header give x = 30.
		headerFlowPanel.Location = new Point((sidebarPanel.Width - headerFlowPanel.Width) / 2, 35);
	}

	private void CenterPrimaryButton()
	{
		if (accentButtonTwo == null || sidebarPanel == null || headerFlowPanel == null)
		{
			return;
		}
		int x = (sidebarPanel.Width - accentButtonTwo.Width) / 2;
		// The button sits 40 px under the header, so CenterHeaderFlow must run first.
		// LayoutEntryList in turn reads this button's Bottom.
		int top = headerFlowPanel.Bottom + 40;
		accentButtonTwo.Location = new Point(x, top);
	}

	private void LayoutFooter()
	{
		if (accentButtonThree == null || sidebarPanel == null)
		{
			return;
		}
		// The footer is stacked upward from 40 px above the sidebar's bottom edge: the version
		// label first, then a 6 px gap, then the button, then 8 px, then the icon.
		int bottomMargin = 40;
		int gap = 6;
		int versionHeight = 0;
		if (versionLabel != null)
		{
			versionHeight = versionLabel.Height;
		}
		int bottom = sidebarPanel.Height - bottomMargin;
		int x = (sidebarPanel.Width - accentButtonThree.Width) / 2;
		// Example: sidebar height 700, version label 20, button 40 gives bottom = 660 and y = 660
		// - 20 - 6 - 40 = 594. The label's top is then 634 + 6 = 640, so it ends exactly at 660.
		int y = bottom - versionHeight - gap - accentButtonThree.Height;
		accentButtonThree.Location = new Point(x, y);
		if (versionLabel != null)
		{
			// The label spans the full sidebar width from x = 0, so its own text alignment decides
			// where the text appears horizontally.
			versionLabel.Width = sidebarPanel.Width;
			versionLabel.Left = 0;
			versionLabel.Top = accentButtonThree.Bottom + gap;
		}
		if (footerIcon != null)
		{
			int iconX = (sidebarPanel.Width - footerIcon.Width) / 2;
			int iconY = y - 8 - footerIcon.Height;
			footerIcon.Location = new Point(iconX, iconY);
		}
	}

	private void ApplyScaledLayout()
	{
		// The context is filled in step by step and passed by ref to each LayoutRow call. Owner is
		// set before the null check, which returns without any layout if the body, stats or logo
		// control is missing.
		LayoutContext layout = default(LayoutContext);
		layout.Owner = this;
		if (bodyPanel == null || statsPanel == null || logoPicture == null)
		{
			return;
		}
		// All three row labels get the form font size times the DPI scale, and each call creates
		// new Font objects.
		float fontSize = Font.Size * GetDpiScale();
		titleLabel.Font = new Font(titleLabel.Font.FontFamily, fontSize);
		descriptionLabel.Font = new Font(descriptionLabel.Font.FontFamily, fontSize);
		authorLabel.Font = new Font(authorLabel.Font.FontFamily, fontSize);
		// The stats panel is at most 255 px wide and otherwise keeps 20 px clear on each side. For
		// example, a 300 px body gives 255 px, and the panel's left edge is (300 - 255) / 2 = 22.
		int statsWidth = Math.Min(255, bodyPanel.Width - 40);
		if (statsWidth < 200)
		{
			statsWidth = bodyPanel.Width - 40;
		}
		statsPanel.Width = statsWidth;
		statsPanel.Left = (bodyPanel.Width - statsPanel.Width) / 2;
		statsPanel.Top = logoPicture.Bottom + 32;
		layout.RowHeight = 46;
		layout.RowsTop = 0;
		float dpi = DpiHelper.GetDeviceDpi(this);
		// 192 dpi is twice the 96 dpi baseline, so a 200% scale or higher counts as high DPI.
		layout.IsHighDpi = dpi >= 192f;
		layout.ValueWidth = 60;
		layout.ValueLeft = 10;
		LayoutRow(titleRowPanel, titleLabel, firstValueLabel, 0, ref layout);
		LayoutRow(descriptionRowPanel, descriptionLabel, fileCountLabel, 1, ref layout);
		LayoutRow(authorRowPanel, authorLabel, minutesLabel, 2, ref layout);
		// The panel height is read from the context after the rows have used it. If RowsTop stays
		// 0, the height is 3 * 46 + 12 = 150 px.
		statsPanel.Height = layout.RowsTop + 3 * layout.RowHeight + 12;
		if (ringPanel != null)
		{
			// The ring is a fixed 170 px square, centred in the body and placed 20 px under the
			// stats panel.
			int ringSize = 170;
			ringPanel.Size = new Size(ringSize, ringSize);
			int ringX = (bodyPanel.Width - ringPanel.Width) / 2;
			int ringY = statsPanel.Bottom + 20;
			ringPanel.Location = new Point(ringX, ringY);
		}
		if (captionLabel != null)
		{
			// This reads ringPanel, so the caption position depends on the ring having been
			// placed first.
			int captionY = ringPanel.Bottom + 10;
			Size size = TextRenderer.MeasureText(captionLabel.Text, captionLabel.Font);
			// The caption is centred using its measured text width, not the label's Width.
			int captionX = (bodyPanel.Width - size.Width) / 2;
			captionLabel.Location = new Point(captionX, captionY);
		}
	}

	private void LayoutEntryList()
	{
		if (entryListPanel == null || sidebarPanel == null || accentButtonTwo == null)
		{
			return;
		}
		int y = accentButtonTwo.Bottom + 40;
		entryListPanel.Location = new Point(0, y);
		// The panel is widened by the system scrollbar width, which pushes its native vertical bar
		// past the sidebar's visible edge. The custom bar in scrollBarPanel is drawn in its place.
		entryListPanel.Width = sidebarPanel.Width + SystemInformation.VerticalScrollBarWidth;
		// Example of the reserved height: 40 + (button 40 + 10) + (icon 24 + 8) + (version 20) =
		// 142 px kept free below the list.
		int reserved = 40;
		if (accentButtonThree != null)
		{
			reserved += accentButtonThree.Height + 10;
		}
		if (footerIcon != null)
		{
			reserved += footerIcon.Height + 8;
		}
		if (versionLabel != null)
		{
			reserved += versionLabel.Height;
		}
		// The reserved space must cover the footer button, version label and icon that
		// LayoutFooter places. The height is clamped at zero so a short window cannot produce a
		// negative size.
		entryListPanel.Height = sidebarPanel.Height - y - reserved;
		if (entryListPanel.Height < 0)
		{
			entryListPanel.Height = 0;
		}
		if (scrollBarPanel != null)
		{
			// The custom bar sits 9 px in from the sidebar's right edge and is inset 8 px at both
			// the top and the bottom of the list.
			scrollBarPanel.Location = new Point(sidebarPanel.Width - 9, y + 8);
			scrollBarPanel.Height = Math.Max(0, entryListPanel.Height - 16);
			scrollBarPanel.BringToFront();
			// Visibility is re-checked after every resize, because the list's client height has
			// just changed.
			UpdateScrollThumb();
		}
	}

	private int GetScrollRange()
	{
		if (entryListPanel == null)
		{
			return 0;
		}
		Rectangle displayRectangle = entryListPanel.DisplayRectangle;
		Size clientSize = entryListPanel.ClientSize;
		// This is how far the list can scroll. Example: display height 900 and client height 400
		// give a range of 500. The result is 0 when everything fits.
		return Math.Max(0, displayRectangle.Height - clientSize.Height);
	}

	private int GetContentHeight()
	{
		if (entryListPanel == null)
		{
			return 0;
		}
		Size clientSize = entryListPanel.ClientSize;
		Rectangle displayRectangle = entryListPanel.DisplayRectangle;
		// The result is never less than the client height, so the thumb ratio client/content is at
		// most 1.
		return Math.Max(clientSize.Height, displayRectangle.Height);
	}

	private void UpdateScrollThumb()
	{
		if (entryListPanel == null || scrollBarPanel == null)
		{
			return;
		}
		int contentHeight = GetContentHeight();
		int clientHeight = entryListPanel.ClientSize.Height;
		// The bar is shown only when the content is more than 5 px taller than the visible area,
		// so a few pixels of overflow do not bring it up.
		bool visible = contentHeight > clientHeight + 5;
		scrollBarPanel.Visible = visible;
		if (visible)
		{
			scrollBarPanel.BringToFront();
			scrollBarPanel.Invalidate();
		}
	}

	private void PaintScrollbar(object sender, PaintEventArgs e)
	{
		if (entryListPanel == null || scrollBarPanel == null)
		{
			return;
		}
		e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
		int contentHeight = GetContentHeight();
		int clientHeight = entryListPanel.ClientSize.Height;
		if (contentHeight <= clientHeight)
		{
			return;
		}
		// The track is a 3 px wide rounded strip at x = 3, the full height of the bar panel.
		Rectangle trackRect = new Rectangle(3, 0, 3, scrollBarPanel.Height);
		using (SolidBrush trackBrush = new SolidBrush(Color.FromArgb(218, 222, 238)))
		{
			using (GraphicsPath trackPath = CreateRoundedPath(trackRect, 2))
			{
				e.Graphics.FillPath(trackBrush, trackPath);
			}
		}
		// The thumb height follows the visible share of the content, with a minimum of 54 px.
		// Example: client 400, content 900 and bar 384 give 400 / 900 * 384 = 170.
		int thumbHeight = Math.Max(54, (int)((float)clientHeight / (float)contentHeight * scrollBarPanel.Height));
		int scrollRange = GetScrollRange();
		// AutoScrollPosition reports a negative Y when scrolled down, so it is negated to get a
		// positive offset.
		int scrollOffset = -entryListPanel.AutoScrollPosition.Y;
		int thumbTop = 0;
		if (scrollRange > 0)
		{
			// The offset is mapped onto the free track length. Example: offset 250 of range 500,
			// with 384 - 170 = 214 px of track, gives thumbTop = 107.
			thumbTop = (int)((float)scrollOffset / (float)scrollRange * (scrollBarPanel.Height - thumbHeight));
		}
		Rectangle thumbRect = new Rectangle(1, thumbTop, 6, thumbHeight);
		using (SolidBrush thumbBrush = new SolidBrush(Color.FromArgb(88, 48, 190)))
		{
			using (GraphicsPath thumbPath = CreateRoundedPath(thumbRect, 4))
			{
				e.Graphics.FillPath(thumbBrush, thumbPath);
			}
		}
	}

	private void OnScrollThumbMouseDown(object sender, MouseEventArgs e)
	{
		if (entryListPanel == null || scrollBarPanel == null)
		{
			return;
		}
		int contentHeight = GetContentHeight();
		int clientHeight = entryListPanel.ClientSize.Height;
		if (contentHeight <= clientHeight)
		{
			return;
		}
		// The thumb geometry is computed the same way as in PaintScrollbar, so the press is
		// measured against the thumb as it is drawn.
		int thumbHeight = Math.Max(54, (int)((float)clientHeight / (float)contentHeight * scrollBarPanel.Height));
		int scrollRange = GetScrollRange();
		int scrollOffset = -entryListPanel.AutoScrollPosition.Y;
		int thumbTop = 0;
		if (scrollRange > 0)
		{
			thumbTop = (int)((float)scrollOffset / (float)scrollRange * (scrollBarPanel.Height - thumbHeight));
		}
		isDragging = true;
		// The distance from the thumb's top to the pointer is stored, so dragging moves the thumb
		// without snapping its top to the cursor.
		dragOffset = e.Y - thumbTop;
	}

	private void OnScrollThumbMouseMove(object sender, MouseEventArgs e)
	{
		if (!isDragging || entryListPanel == null || scrollBarPanel == null)
		{
			return;
		}
		int contentHeight = GetContentHeight();
		int clientHeight = entryListPanel.ClientSize.Height;
		int scrollRange = GetScrollRange();
		if (scrollRange <= 0)
		{
			return;
		}
		int thumbHeight = Math.Max(54, (int)((float)clientHeight / (float)contentHeight * scrollBarPanel.Height));
		// trackRange is how far the thumb can travel. If it is zero or negative, the thumb fills
		// the bar and dragging has no effect.
		int trackRange = scrollBarPanel.Height - thumbHeight;
		if (trackRange <= 0)
		{
			return;
		}
		int thumbTop = e.Y - dragOffset;
		thumbTop = Math.Max(0, Math.Min(trackRange, thumbTop));
		// This is the inverse of the paint mapping. Example: thumbTop 107 on a 214 px track with a
		// range of 500 gives scrollY = 250. Setting AutoScrollPosition takes a positive Y.
		int scrollY = (int)((float)thumbTop / (float)trackRange * scrollRange);
		entryListPanel.AutoScrollPosition = new Point(0, scrollY);
		scrollBarPanel.Visible = true;
		scrollBarPanel.Invalidate();
	}

	private void OnScrollThumbMouseUp(object sender, MouseEventArgs e)
	{
		// Only this clears the flag, so moves after a release no longer scroll the list.
		isDragging = false;
	}

	private GraphicsPath CreateRoundedPath(Rectangle bounds, int radius)
	{
		// The path joins four quarter-circle arcs clockwise from the top-left corner, and
		// CloseFigure adds the straight edges between them.
		int diameter = radius * 2;
		GraphicsPath graphicsPath = new GraphicsPath();
		graphicsPath.AddArc(bounds.X, bounds.Y, diameter, diameter, 180f, 90f);
		graphicsPath.AddArc(bounds.Right - diameter, bounds.Y, diameter, diameter, 270f, 90f);
		graphicsPath.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
		graphicsPath.AddArc(bounds.X, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
		graphicsPath.CloseFigure();
		return graphicsPath;
	}

	private void PaintEntryCard(object sender, PaintEventArgs e)
	{
		Panel panel = sender as Panel;
		if (panel == null)
		{
			return;
		}
		e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
		e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
		// The card is inset 2 px at the top and 3 px at the bottom, and it is one pixel narrower
		// so the right outline stays inside the panel.
		Rectangle rect = new Rectangle(0, 2, panel.Width - 1, panel.Height - 5);
		int diameter = 18;
		using (GraphicsPath path = new GraphicsPath())
		{
			path.AddArc(rect.X, rect.Y, diameter, diameter, 180f, 90f);
			path.AddArc(rect.Right - diameter, rect.Y, diameter, diameter, 270f, 90f);
			path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0f, 90f);
			path.AddArc(rect.X, rect.Bottom - diameter, diameter, diameter, 90f, 90f);
			path.CloseFigure();
			using (LinearGradientBrush brush = new LinearGradientBrush(rect, Color.FromArgb(49, 40, 109), Color.FromArgb(31, 32, 66), LinearGradientMode.Horizontal))
			{
				e.Graphics.FillPath(brush, path);
			}
			// A pen width of 0 draws a one-pixel line. Alpha 18 makes the white outline faint.
			using (Pen pen = new Pen(Color.FromArgb(18, Color.White), 0f))
			{
				e.Graphics.DrawPath(pen, path);
			}
		}
		using (SolidBrush accentBrush = new SolidBrush(Color.FromArgb(120, 98, 255)))
		{
			// The accent strip is 3 px wide near the right edge and is inset 8 px from the top and
			// the bottom.
			Rectangle accentRect = new Rectangle(panel.Width - 5, 8, 3, panel.Height - 16);
			e.Graphics.FillRectangle(accentBrush, accentRect);
		}
	}

	private void PaintSelectedEntryHighlight(object sender, PaintEventArgs e)
	{
		Panel panel = sender as Panel;
		if (panel == null)
		{
			return;
		}
		// Only the entry that is currently selectedCard gets the highlight. All other cards stay
		// transparent.
		if (panel != selectedCard)
		{
			return;
		}
		e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
		e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
		// The rectangle reaches 2 px past each side, so the left and right rounded ends are
		// clipped and only the top and bottom corners show. The gradient runs opposite to
		// PaintEntryCard's.
		Rectangle rect = new Rectangle(-2, 4, panel.Width + 4, panel.Height - 9);
		int diameter = 20;
		using (GraphicsPath path = new GraphicsPath())
		{
			path.AddArc(rect.X, rect.Y, diameter, diameter, 180f, 90f);
			path.AddArc(rect.Right - diameter, rect.Y, diameter, diameter, 270f, 90f);
			path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0f, 90f);
			path.AddArc(rect.X, rect.Bottom - diameter, diameter, diameter, 90f, 90f);
			path.CloseFigure();
			using (LinearGradientBrush brush = new LinearGradientBrush(rect, Color.FromArgb(31, 32, 66), Color.FromArgb(49, 40, 109), LinearGradientMode.Horizontal))
			{
				e.Graphics.FillPath(brush, path);
			}
			using (Pen pen = new Pen(Color.FromArgb(18, Color.White), 0f))
			{
				e.Graphics.DrawPath(pen, path);
			}
		}
	}

	private Panel CreateEntryPanel(BannerRecord record)
	{
		CircularPanelPainter painter = new CircularPanelPainter();
		string text;
		// The card text is the Url if it is not blank, otherwise the Title, otherwise a
		// StringTable prefix followed by the record's Width.
		if (string.IsNullOrWhiteSpace(record.Url))
		{
			if (string.IsNullOrWhiteSpace(record.Title))
			{
				text = $"{StringTable.czn(-1881725051)}{record.Width}";
			}
			else
			{
				text = record.Title;
			}
		}
		else
		{
			text = record.Url;
		}
		Panel panel = new Panel();
		panel.BackColor = Color.Transparent;
		panel.Margin = new Padding(18, 0, 18, 0);
		// 36 px matches the 18 px left and right margins, and the scrollbar width is also
		// subtracted. The result is clamped at 0 for a narrow list.
		panel.Width = Math.Max(0, entryListPanel.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 36);
		panel.Height = 52;
		panel.Cursor = Cursors.Hand;
		// OnEntryClick identifies a card by the BannerRecord in its Tag, which separates it from
		// the child panels.
		panel.Tag = record;
		panel.Paint += new PaintEventHandler(PaintSelectedEntryHighlight);
		Label label = new Label();
		label.AutoSize = true;
		label.Text = text;
		float scale = GetDpiScale();
		label.Font = new Font(StringTable.czn(-1881688559), 10f * scale, FontStyle.Regular);
		label.ForeColor = Color.FromArgb(185, 192, 210);
		label.Tag = StringTable.czn(-1881728820);
		// The 8 px dot is drawn by the painter's PaintCircle handler, and like the selection bar
		// it starts hidden.
		painter.Panel = new Panel();
		painter.Panel.Size = new Size(8, 8);
		painter.Panel.BackColor = Color.FromArgb(88, 48, 190);
		painter.Panel.Tag = StringTable.czn(-1881728987);
		painter.Panel.Visible = false;
		painter.Panel.Paint += new PaintEventHandler(painter.PaintCircle);
		painter.Panel.Location = new Point(10, (panel.Height - painter.Panel.Height) / 2);
		label.Location = new Point(25, (panel.Height - label.Height) / 2);
		Panel selectionBar = new Panel();
		selectionBar.Width = 4;
		selectionBar.Height = 34;
		selectionBar.Location = new Point(0, (panel.Height - selectionBar.Height) / 2);
		selectionBar.BackColor = Color.FromArgb(88, 48, 190);
		selectionBar.Visible = false;
		selectionBar.Tag = StringTable.czn(-1881728962);
		// The card, label and dot all route to OnEntryClick, so a click on any of them selects the
		// card. The selection bar gets no Click handler.
		panel.Click += new EventHandler(OnEntryClick);
		label.Click += new EventHandler(OnEntryClick);
		painter.Panel.Click += new EventHandler(OnEntryClick);
		panel.Controls.Add(selectionBar);
		panel.Controls.Add(painter.Panel);
		panel.Controls.Add(label);
		return panel;
	}

	private void PaintProgressRing(object sender, PaintEventArgs e)
	{
		Graphics graphics = e.Graphics;
		graphics.SmoothingMode = SmoothingMode.AntiAlias;
		graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
		graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
		Size clientSize = ringPanel.ClientSize;
		int size = Math.Min(clientSize.Width, clientSize.Height);
		int thickness = 16;
		// The arc sits 10 px in from the edge (half the 16 px thickness plus 2), so the round caps
		// are not clipped. A 170 px ring gives a 150 px circle.
		int inset = thickness / 2 + 2;
		Rectangle rectangle = new Rectangle(inset, inset, size - 2 * inset, size - 2 * inset);
		using (Pen trackPen = new Pen(Color.FromArgb(220, 224, 234), 8f))
		{
			trackPen.StartCap = LineCap.Round;
			trackPen.EndCap = LineCap.Round;
			// The grey track is a full 8 px circle starting at the top (-90 degrees). The coloured
			// arc drawn over it is 16 px thick.
			graphics.DrawArc(trackPen, rectangle, -90f, 360f);
		}
		// Progress is turned into degrees clockwise from the top. For example, 25 gives 90
		// degrees. A sweep of 0.1 degrees or less skips the arc, so 0% shows only the track.
		float sweep = (float)(360.0 * progressPercent / 100.0);
		if (sweep > 0.1f)
		{
			using (LinearGradientBrush linearGradientBrush = new LinearGradientBrush(rectangle, Color.FromArgb(88, 48, 190), Color.FromArgb(128, 87, 241), LinearGradientMode.ForwardDiagonal))
			{
				using (Pen pen = new Pen(linearGradientBrush, thickness))
				{
					pen.StartCap = LineCap.Round;
					pen.EndCap = LineCap.Round;
					graphics.DrawArc(pen, rectangle, -90f, sweep);
				}
			}
		}
		string text = progressPercent.ToString() + StringTable.czn(-1881684089);
		float scale = GetDpiScale();
		float fontSize = 20f * scale;
		using (Font font = new Font(StringTable.czn(-1881724930), fontSize, FontStyle.Regular, GraphicsUnit.Point))
		{
			using (Brush brush = new SolidBrush(Color.FromArgb(88, 48, 190)))
			{
				SizeF sizeF = graphics.MeasureString(text, font);
				// The label is centred in the ring's rectangle and nudged 4 px to the right.
				float x = rectangle.X + (rectangle.Width - sizeF.Width) / 2f + 4f;
				float y = rectangle.Y + (rectangle.Height - sizeF.Height) / 2f;
				graphics.DrawString(text, font, brush, x, y);
			}
		}
	}

	private void OnEntryClick(object sender, EventArgs e)
	{
		Panel panel = sender as Panel;
		// The selection dot is a panel too; only the card holds the record.
		if (panel == null || !(panel.Tag is BannerRecord))
		{
			// A click from the label or the dot comes from a child of the card, so the card is
			// found through the sender's Parent.
			Control control = sender as Control;
			if (control != null)
			{
				panel = control.Parent as Panel;
			}
		}
		if (panel == null)
		{
			return;
		}
		// Each accepted click passes the card itself to SelectEntry, which forwards it to
		// SelectPanel.
		SelectEntry(panel);
	}

	private void SelectEntry(Panel panel)
	{
		SelectPanel(panel);
	}
}
