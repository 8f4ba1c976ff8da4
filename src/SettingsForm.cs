/*
 * Builds the settings dialog, with the store folder path, a light/dark theme switch and a
 * start-with-Windows switch, and paints its cards, header and buttons itself with rounded, themed
 * shapes. The constructor builds the controls, applies the current theme, subscribes to theme
 * changes and then loads the saved values into the controls. The shared field currentTheme drives
 * both ApplyTheme's colours and every Paint handler, so it must be set before anything repaints.
 * On save, SaveSettings writes only the values that differ from what was loaded. If the store root
 * or the startup setting changed, the form relaunches the application through Program2 instead of
 * just closing.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

/// <summary>
/// فرم تنظیمات مسیر ذخیره، تم و اجرای خودکار با ویندوز
/// </summary>
public sealed class SettingsForm : Form
{
    /// <summary>
    /// Set only by ApplyTheme. StyleSecondaryButton and every Paint handler read it to choose light
    /// or dark colours.
    /// </summary>
    private ThemeMode currentTheme;  // حالت فعلی تم
    /// <summary>
    /// The store root as loaded or last saved. SaveSettings compares the text box against it,
    /// ignoring case, to decide whether SetStoreRoot must be called.
    /// </summary>
    private string currentStorePath;  // مسیر ذخیره فعلی
    /// <summary>
    /// Becomes true once a store root or startup change has been written. SaveButton_Click then
    /// relaunches the application instead of closing with OK.
    /// </summary>
    private bool restartRequired;
    /// <summary>
    /// The startup state last read from or written to AppPathRegistry. SaveSettings compares the
    /// toggle against it so the registry is only touched when the user changed it.
    /// </summary>
    private bool startupEnabled;  // اجرای خودکار با ویندوز
    /// <summary>
    /// Holds the container created in InitializeComponent. Dispose releases it together with the
    /// form.
    /// </summary>
    private IContainer components;
    private Panel headerPanel;
    private Label headerTitleLabel;
    private Label headerSubtitleLabel;
    private Label headerIconLabel;
    private Panel contentPanel;
    private Panel storageCard;
    private Panel preferencesCard;
    private Panel themeTogglePanel;
    private Panel startupTogglePanel;
    private Panel separatorPanel;
    private Label storageTitleLabel;
    private TextBox pathTextBox;
    private Button browseButton;
    private Button openFolderButton;
    private Panel pathHintPanel;
    private Label pathHintLabel;
    private Label pathHintIconLabel;
    private Label themeTitleLabel;
    private Label themeDescriptionLabel;
    private Label lightIconLabel;
    private Label lightLabel;
    private ToggleSwitch themeToggle;
    private Label darkLabel;
    private Label darkIconLabel;
    private Label startupTitleLabel;
    private Label startupDescriptionLabel;
    private Label startupOffLabel;
    private ToggleSwitch startupToggle;
    private Label startupOnLabel;
    private Panel footerPanel;
    private FlowLayoutPanel footerButtonsPanel;
    private Button saveButton;
    private Button cancelButton;
    private Label footerHintLabel;

    /// <summary>
    /// سازنده کلاس با تنظیم اولیه کامپوننت‌های فرم
    /// </summary>
    public SettingsForm()
    {
        // The controls must exist before ApplyTheme and LoadSettings run, because both write to
        // them directly.
        InitializeComponent();
        // Gives the new controls the current theme's palette, replacing the colours set in
        // InitializeComponent.
        ApplyTheme(ThemeManager.GetTheme());
        // The handler keeps this form in step when the theme changes anywhere in the application.
        // It is removed again on close, or on the first call after disposal.
        ThemeManager.AddThemeChanged(new Action<ThemeMode>(OnThemeChanged));
        FormClosed += SettingsForm_FormClosed;
        ApplyFormDefaults();
        // Runs last, so the text box and both toggles are filled in after every control exists and
        // is themed.
        LoadSettings();
    }

    /// <summary>
    /// Sets the window title, a 9 pt font from the string table and centring over the owner.
    /// </summary>
    private void ApplyFormDefaults()
    {
        Text = StringTable.Get(-1881720772);
        Font = new Font(StringTable.Get(-1881688559), 9f);
        StartPosition = FormStartPosition.CenterParent;
    }

    /// <summary>
    /// Theme-change callback. The manager can hold it past the form's lifetime, so it first checks
    /// whether the form still exists.
    /// </summary>
    private void OnThemeChanged(ThemeMode theme)
    {
        // Covers a form that was disposed without FormClosed having run. The handler is removed
        // here, and a disposed control is never touched.
        if (IsDisposed)
        {
            // A new delegate instance still removes the registered one, because delegate equality
            // compares the target object and the method.
            ThemeManager.RemoveThemeChanged(new Action<ThemeMode>(OnThemeChanged));
            return;
        }
        ApplyTheme(theme);
    }

    private void SettingsForm_FormClosed(object sender, FormClosedEventArgs e)
    {
        // Unsubscribes on close so ThemeManager stops calling into this form.
        ThemeManager.RemoveThemeChanged(new Action<ThemeMode>(OnThemeChanged));
    }

    /// <summary>
    /// Marks a button as hovered by storing the marker string in its Tag. RoundedButton_Paint
    /// compares against the same string lookup.
    /// </summary>
    private void Button_MouseEnter(object sender, EventArgs e)
    {
        if (sender is Button button)
        {
            button.Tag = StringTable.Get(-1881690343);
            // Hover does not repaint an owner-drawn button by itself, so a repaint is requested
            // here.
            button.Invalidate();
        }
    }

    private void Button_MouseLeave(object sender, EventArgs e)
    {
        if (sender is Button button)
        {
            // Clearing Tag makes the next paint use the normal, non-hovered colours.
            button.Tag = null;
            button.Invalidate();
        }
    }

    /// <summary>
    /// اعمال تم به فرم و کنترل‌های آن
    /// </summary>
    /// <param name="theme">تم برای اعمال</param>
    public void ApplyTheme(ThemeMode theme)
    {
        // Stored first because StyleButtons and the Paint handlers triggered below read
        // currentTheme rather than the parameter.
        currentTheme = theme;
        // Only Light picks the light palette. Any other value falls through to the dark palette
        // after this block.
        if (theme == ThemeMode.Light)
        {
            BackColor = Color.FromArgb(245, 248, 255);
            // Each control is null-checked, so the method does nothing harmful for controls that
            // are not created yet.
            if (contentPanel != null)
            {
                contentPanel.BackColor = Color.FromArgb(245, 248, 255);
            }
            if (headerPanel != null)
            {
                // The header keeps the same purple in both themes. Outside design mode
                // HeaderPanel_Paint covers it with its own gradient anyway.
                headerPanel.BackColor = Color.FromArgb(88, 48, 190);
            }
            if (footerPanel != null)
            {
                footerPanel.BackColor = Color.FromArgb(245, 248, 255);
            }
            if (footerButtonsPanel != null)
            {
                footerButtonsPanel.BackColor = Color.FromArgb(245, 248, 255);
            }
            if (headerTitleLabel != null)
            {
                headerTitleLabel.BackColor = Color.Transparent;
                headerTitleLabel.ForeColor = Color.White;
            }
            if (storageTitleLabel != null)
            {
                storageTitleLabel.ForeColor = Color.FromArgb(31, 32, 66);
            }
            if (headerSubtitleLabel != null)
            {
                headerSubtitleLabel.BackColor = Color.Transparent;
                headerSubtitleLabel.ForeColor = Color.FromArgb(230, 236, 255);
            }
            if (headerIconLabel != null)
            {
                headerIconLabel.BackColor = Color.Transparent;
                headerIconLabel.ForeColor = Color.White;
            }
            if (storageCard != null)
            {
                storageCard.BackColor = Color.White;
            }
            if (preferencesCard != null)
            {
                preferencesCard.BackColor = Color.White;
            }
            if (themeTogglePanel != null)
            {
                themeTogglePanel.BackColor = Color.White;
            }
            if (startupTogglePanel != null)
            {
                startupTogglePanel.BackColor = Color.White;
            }
            if (pathHintPanel != null)
            {
                pathHintPanel.BackColor = Color.FromArgb(245, 248, 255);
            }
            if (pathHintIconLabel != null)
            {
                pathHintIconLabel.ForeColor = Color.FromArgb(88, 48, 190);
            }
            if (themeTitleLabel != null)
            {
                themeTitleLabel.ForeColor = Color.FromArgb(31, 32, 66);
            }
            if (themeDescriptionLabel != null)
            {
                themeDescriptionLabel.ForeColor = Color.FromArgb(100, 104, 128);
            }
            if (lightLabel != null)
            {
                lightLabel.ForeColor = Color.FromArgb(31, 32, 66);
            }
            if (darkLabel != null)
            {
                darkLabel.ForeColor = Color.FromArgb(31, 32, 66);
            }
            if (darkIconLabel != null)
            {
                darkIconLabel.ForeColor = Color.FromArgb(71, 85, 105);
            }
            if (startupTitleLabel != null)
            {
                startupTitleLabel.ForeColor = Color.FromArgb(31, 32, 66);
            }
            if (startupDescriptionLabel != null)
            {
                startupDescriptionLabel.ForeColor = Color.FromArgb(100, 104, 128);
            }
            if (startupOffLabel != null)
            {
                startupOffLabel.ForeColor = Color.FromArgb(71, 85, 105);
            }
            if (separatorPanel != null)
            {
                separatorPanel.BackColor = Color.FromArgb(225, 225, 244);
            }
            if (pathHintLabel != null)
            {
                pathHintLabel.ForeColor = Color.FromArgb(100, 104, 128);
            }
            if (footerHintLabel != null)
            {
                footerHintLabel.ForeColor = Color.FromArgb(100, 104, 128);
            }
            if (pathTextBox != null)
            {
                pathTextBox.BackColor = Color.White;
                pathTextBox.ForeColor = Color.FromArgb(31, 32, 66);
                pathTextBox.BorderStyle = BorderStyle.FixedSingle;
            }
            // The toggles and their panels are owner-drawn, so they are invalidated explicitly to
            // pick up the new theme.
            themeToggle?.Invalidate();
            startupToggle?.Invalidate();
            themeTogglePanel?.Invalidate();
            startupTogglePanel?.Invalidate();
            // Re-applies the button colours, which depend on currentTheme set above.
            StyleButtons();
            InvalidateAll();
            // Returns so the dark palette below is not applied on top of the light one.
            return;
        }
        // Dark palette. It mirrors the light branch control by control, with dark backgrounds and
        // light text.
        BackColor = Color.FromArgb(14, 19, 37);
        if (contentPanel != null)
        {
            contentPanel.BackColor = Color.FromArgb(14, 19, 37);
        }
        if (headerPanel != null)
        {
            headerPanel.BackColor = Color.FromArgb(88, 48, 190);
        }
        if (footerPanel != null)
        {
            footerPanel.BackColor = Color.FromArgb(14, 19, 37);
        }
        if (footerButtonsPanel != null)
        {
            footerButtonsPanel.BackColor = Color.FromArgb(14, 19, 37);
        }
        if (headerTitleLabel != null)
        {
            headerTitleLabel.BackColor = Color.Transparent;
            headerTitleLabel.ForeColor = Color.White;
        }
        if (storageTitleLabel != null)
        {
            storageTitleLabel.ForeColor = Color.FromArgb(248, 250, 252);
        }
        if (headerSubtitleLabel != null)
        {
            headerSubtitleLabel.BackColor = Color.Transparent;
            headerSubtitleLabel.ForeColor = Color.FromArgb(226, 232, 240);
        }
        if (headerIconLabel != null)
        {
            headerIconLabel.BackColor = Color.Transparent;
            headerIconLabel.ForeColor = Color.White;
        }
        if (storageCard != null)
        {
            storageCard.BackColor = Color.FromArgb(22, 27, 46);
        }
        if (preferencesCard != null)
        {
            preferencesCard.BackColor = Color.FromArgb(22, 27, 46);
        }
        if (themeTogglePanel != null)
        {
            themeTogglePanel.BackColor = Color.FromArgb(30, 34, 59);
        }
        if (startupTogglePanel != null)
        {
            startupTogglePanel.BackColor = Color.FromArgb(30, 34, 59);
        }
        if (pathHintPanel != null)
        {
            pathHintPanel.BackColor = Color.FromArgb(30, 34, 59);
        }
        if (pathHintIconLabel != null)
        {
            pathHintIconLabel.ForeColor = Color.FromArgb(203, 213, 255);
        }
        if (themeTitleLabel != null)
        {
            themeTitleLabel.ForeColor = Color.FromArgb(248, 250, 252);
        }
        if (themeDescriptionLabel != null)
        {
            themeDescriptionLabel.ForeColor = Color.FromArgb(185, 192, 210);
        }
        if (lightLabel != null)
        {
            lightLabel.ForeColor = Color.FromArgb(226, 232, 240);
        }
        if (darkLabel != null)
        {
            darkLabel.ForeColor = Color.FromArgb(226, 232, 240);
        }
        if (darkIconLabel != null)
        {
            darkIconLabel.ForeColor = Color.FromArgb(203, 213, 225);
        }
        if (startupTitleLabel != null)
        {
            startupTitleLabel.ForeColor = Color.FromArgb(248, 250, 252);
        }
        if (startupDescriptionLabel != null)
        {
            startupDescriptionLabel.ForeColor = Color.FromArgb(185, 192, 210);
        }
        if (startupOffLabel != null)
        {
            startupOffLabel.ForeColor = Color.FromArgb(185, 192, 210);
        }
        if (separatorPanel != null)
        {
            separatorPanel.BackColor = Color.FromArgb(49, 52, 77);
        }
        if (pathHintLabel != null)
        {
            pathHintLabel.ForeColor = Color.FromArgb(185, 192, 210);
        }
        if (footerHintLabel != null)
        {
            footerHintLabel.ForeColor = Color.FromArgb(185, 192, 210);
        }
        if (pathTextBox != null)
        {
            pathTextBox.BackColor = Color.FromArgb(12, 18, 41);
            pathTextBox.ForeColor = Color.FromArgb(226, 232, 240);
            pathTextBox.BorderStyle = BorderStyle.FixedSingle;
        }
        themeToggle?.Invalidate();
        startupToggle?.Invalidate();
        themeTogglePanel?.Invalidate();
        startupTogglePanel?.Invalidate();
        // As in the light branch, buttons are restyled and everything repainted after the colours
        // change.
        StyleButtons();
        InvalidateAll();
    }

    /// <summary>
    /// بررسی اینکه آیا فرم در حالت طراحی در ویژوال استودیو است
    /// </summary>
    /// <returns>درست اگر فرم در حالت طراحی باشد</returns>
    private bool IsInDesignMode()
    {
        // LicenseManager reports design time while the constructor runs, when DesignMode is still
        // false. Checking both covers the whole designer lifecycle.
        return LicenseManager.UsageMode == LicenseUsageMode.Designtime || DesignMode;
    }

    /// <summary>
    /// اعمال استایل به دکمه‌های فرم
    /// </summary>
    private void StyleButtons()
    {
        // Browse and Save are primary buttons. Open folder and Cancel are secondary, matching
        // IsSecondaryButton.
        StylePrimaryButton(browseButton);
        StylePrimaryButton(saveButton);
        StyleSecondaryButton(openFolderButton);
        StyleSecondaryButton(cancelButton);
    }

    /// <summary>
    /// اعمال استایل به دکمه اصلی فرم
    /// </summary>
    /// <param name="button">دکمه برای استایل‌دهی</param>
    private void StylePrimaryButton(Button button)
    {
        if (button == null)
        {
            return;
        }
        // Primary colours are the same in both themes. RoundedButton_Paint draws its own gradient
        // over them, so these mostly matter for the Flat style's hover state.
        button.BackColor = Color.FromArgb(88, 48, 190);
        button.ForeColor = Color.White;
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(145, 105, 248);
    }

    /// <summary>
    /// اعمال استایل به دکمه‌های ثانویه فرم
    /// </summary>
    /// <param name="button">دکمه برای استایل‌دهی</param>
    private void StyleSecondaryButton(Button button)
    {
        if (button == null)
        {
            return;
        }
        // Secondary colours follow currentTheme, so ApplyTheme must have set it before this runs.
        button.BackColor = ((currentTheme == ThemeMode.Light) ? Color.White : Color.FromArgb(30, 34, 59));
        button.ForeColor = ((currentTheme == ThemeMode.Light) ? Color.FromArgb(88, 48, 190) : Color.FromArgb(226, 232, 240));
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = ((currentTheme == ThemeMode.Light) ? Color.FromArgb(225, 225, 244) : Color.FromArgb(49, 52, 77));
        button.FlatAppearance.MouseOverBackColor = ((currentTheme == ThemeMode.Light) ? Color.FromArgb(245, 248, 255) : Color.FromArgb(37, 42, 70));
    }

    /// <summary>
    /// بررسی اینکه آیا دکمه از نوع ثانویه است و استایل گرادیانت نمی‌گیرد
    /// </summary>
    /// <param name="button">دکمه برای بررسی</param>
    /// <returns>درست اگر دکمه باید استایل فعال را نادیده بگیرد</returns>
    private bool IsSecondaryButton(Button button)
    {
        // True only for openFolderButton and cancelButton. RoundedButton_Paint gives every other
        // enabled button the gradient fill.
        if (button != openFolderButton)
        {
            return button == cancelButton;
        }
        return true;
    }

    /// <summary>
    /// رسم مجدد تمام کنترل‌های فرم
    /// </summary>
    private void InvalidateAll()
    {
        // Repaints the form and each owner-drawn container and button, so no control keeps the
        // previous theme's colours.
        Invalidate();
        contentPanel?.Invalidate();
        headerPanel?.Invalidate();
        footerPanel?.Invalidate();
        storageCard?.Invalidate();
        preferencesCard?.Invalidate();
        themeToggle?.Invalidate();
        startupToggle?.Invalidate();
        themeTogglePanel?.Invalidate();
        startupTogglePanel?.Invalidate();
        pathHintPanel?.Invalidate();
        browseButton?.Invalidate();
        openFolderButton?.Invalidate();
        saveButton?.Invalidate();
        cancelButton?.Invalidate();
    }

    /// <summary>
    /// رسم دکمه با گرادیانت و گوشه‌های گرد
    /// </summary>
    /// <param name="sender">منبع رسم</param>
    /// <param name="e">آرگومان رسم</param>
    private void RoundedButton_Paint(object sender, PaintEventArgs e)
    {
        // The hover flag comes from the Tag marker set by Button_MouseEnter and cleared by
        // Button_MouseLeave.
        bool hovered = (sender as Button).Tag as string == StringTable.Get(-1881690343);
        Button button = (Button)sender;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Color parentColor = button.Parent?.BackColor ?? BackColor;
        // Clearing to the parent's colour first hides whatever the default button painting left
        // outside the rounded corners.
        e.Graphics.Clear(parentColor);
        // The rectangle is one pixel smaller than the button so the one-pixel border stroke stays
        // inside the client area.
        Rectangle rect = new Rectangle(0, 0, button.Width - 1, button.Height - 1);
        GraphicsPath path = CreateRoundedPath(rect, 12);
        try
        {
            // The old Region is disposed before a new one is assigned, because this runs on every
            // paint and each Region holds a GDI+ object.
            button.Region?.Dispose();
            // Clipping the button to the rounded path also limits hit-testing to the rounded
            // shape.
            button.Region = new Region(path);
            // Enabled primary buttons get the vertical gradient. Secondary and disabled buttons
            // take the flat fill in the else branch.
            if (button.Enabled && !IsSecondaryButton(button))
            {
                // Hover brightens both ends of the gradient, top from 128,87,241 to 145,105,248
                // and bottom from 88,48,190 to 104,64,206.
                Color topColor = (hovered ? Color.FromArgb(145, 105, 248) : Color.FromArgb(128, 87, 241));
                Color bottomColor = ((!hovered) ? Color.FromArgb(88, 48, 190) : Color.FromArgb(104, 64, 206));
                using LinearGradientBrush brush = new LinearGradientBrush(rect, topColor, bottomColor, LinearGradientMode.Vertical);
                e.Graphics.FillPath(brush, path);
                using Pen pen = new Pen(Color.FromArgb(45, Color.White));
                // The faint white line just below the top edge is inset 12 px on each side,
                // matching the corner radius, so it stays off the curved corners.
                e.Graphics.DrawLine(pen, 12, 1, button.Width - 12, 1);
                using Pen borderPen = new Pen(Color.FromArgb(38, Color.White));
                e.Graphics.DrawPath(borderPen, path);
            }
            else
            {
                // The secondary fill depends on both hover and theme. In dark mode, for example,
                // it is 30,34,59 normally and 37,42,70 while hovered.
                Color fillColor = (hovered ? ((currentTheme == ThemeMode.Dark) ? Color.FromArgb(37, 42, 70) : Color.FromArgb(245, 248, 255)) : ((currentTheme == ThemeMode.Dark) ? Color.FromArgb(30, 34, 59) : Color.White));
                Color borderColor = ((currentTheme == ThemeMode.Light) ? Color.FromArgb(225, 225, 244) : Color.FromArgb(49, 52, 77));
                // A disabled button of either kind ends up here and gets a grey fill whatever the
                // hover state.
                if (!button.Enabled)
                {
                    fillColor = ((currentTheme == ThemeMode.Dark) ? Color.FromArgb(49, 52, 77) : Color.FromArgb(180, 185, 200));
                }
                using SolidBrush brush = new SolidBrush(fillColor);
                using Pen borderPen = new Pen(borderColor);
                e.Graphics.FillPath(brush, path);
                e.Graphics.DrawPath(borderPen, path);
            }
            // The label is drawn manually because the owner paint covered the default text. It is
            // centred within the same inset rectangle.
            TextRenderer.DrawText(e.Graphics, button.Text, button.Font, rect, button.ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        finally
        {
            // The path is disposed in finally. The Region keeps its own copy of the shape, so it
            // stays valid after this.
            path?.Dispose();
        }
    }

    /// <summary>
    /// رسم هدر فرم با گرادیانت
    /// </summary>
    /// <param name="sender">منبع رسم</param>
    /// <param name="e">آرگومان رسم</param>
    private void HeaderPanel_Paint(object sender, PaintEventArgs e)
    {
        // In the designer the plain BackColor is shown instead of the gradient.
        if (!IsInDesignMode())
        {
            if (!(sender is Panel panel))
            {
                return;
            }
            Rectangle clientRectangle = panel.ClientRectangle;
            // LinearGradientBrush cannot be built from an empty rectangle, so a zero-size panel,
            // such as one that is minimised or not laid out yet, is skipped.
            if (clientRectangle.Width > 0 && clientRectangle.Height > 0)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using LinearGradientBrush linearGradientBrush = new LinearGradientBrush(clientRectangle, Color.FromArgb(31, 32, 66), Color.FromArgb(88, 48, 190), LinearGradientMode.Horizontal);
                // The three stops place the mid colour at 55% of the width. The dark left side
                // fades to purple on the right, with the blend weighted toward the dark end.
                ColorBlend colorBlend = new ColorBlend(3);
                colorBlend.Colors = new Color[3]
                {
            Color.FromArgb(31, 32, 66),
            Color.FromArgb(49, 40, 109),
            Color.FromArgb(88, 48, 190)
                };
                colorBlend.Positions = new float[3] { 0f, 0.55f, 1f };
                linearGradientBrush.InterpolationColors = colorBlend;
                e.Graphics.FillRectangle(linearGradientBrush, clientRectangle);
                using Pen pen = new Pen(Color.FromArgb(35, Color.White));
                // A faint highlight line one pixel from the top, across the full width.
                e.Graphics.DrawLine(pen, 0, 1, panel.Width, 1);
            }
        }
    }

    /// <summary>
    /// رسم پنل با گوشه‌های گرد و حاشیه
    /// </summary>
    /// <param name="sender">منبع رسم</param>
    /// <param name="e">آرگومان رسم</param>
    private void CardPanel_Paint(object sender, PaintEventArgs e)
    {
        // Shared by storageCard and preferencesCard. They are drawn as rounded cards with radius
        // 18.
        if (IsInDesignMode() || !(sender is Panel panel))
        {
            return;
        }
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Clears to the parent's colour so the area outside the rounded corners blends into the
        // content panel.
        e.Graphics.Clear(panel.Parent.BackColor);
        Rectangle rect = new Rectangle(0, 0, panel.Width - 1, panel.Height - 1);
        // The card fill is chosen from currentTheme here, not from the panel's BackColor.
        Color fillColor = ((currentTheme == ThemeMode.Light) ? Color.White : Color.FromArgb(22, 27, 46));
        Color borderColor = ((currentTheme == ThemeMode.Light) ? Color.FromArgb(225, 225, 244) : Color.FromArgb(49, 52, 77));
        using GraphicsPath path = CreateRoundedPath(rect, 18);
        using SolidBrush brush = new SolidBrush(fillColor);
        using Pen pen = new Pen(borderColor);
        e.Graphics.FillPath(brush, path);
        e.Graphics.DrawPath(pen, path);
    }

    /// <summary>
    /// رسم کارت راهنما با گوشه‌های گرد و حاشیه
    /// </summary>
    /// <param name="sender">منبع رسم</param>
    /// <param name="e">آرگومان رسم</param>
    private void HintPanel_Paint(object sender, PaintEventArgs e)
    {
        // Paints pathHintPanel as a smaller rounded box with radius 10 inside the storage card.
        if (IsInDesignMode() || !(sender is Panel panel))
        {
            return;
        }
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The parent here is the storage card, so the corners take the card's colour.
        e.Graphics.Clear(panel.Parent.BackColor);
        Rectangle rect = new Rectangle(0, 0, panel.Width - 1, panel.Height - 1);
        Color fillColor = ((currentTheme == ThemeMode.Dark) ? Color.FromArgb(30, 34, 59) : Color.FromArgb(245, 248, 255));
        Color borderColor = ((currentTheme == ThemeMode.Light) ? Color.FromArgb(225, 225, 244) : Color.FromArgb(49, 52, 77));
        using GraphicsPath path = CreateRoundedPath(rect, 10);
        using SolidBrush brush = new SolidBrush(fillColor);
        using Pen pen = new Pen(borderColor);
        e.Graphics.FillPath(brush, path);
        e.Graphics.DrawPath(pen, path);
    }

    /// <summary>
    /// ایجاد مسیر گرافیکی با گوشه‌های گرد
    /// </summary>
    /// <param name="bounds">مستطیل</param>
    /// <param name="radius">شعاع گوشه گرد</param>
    /// <returns>مسیر گرافیکی با گوشه‌های گرد</returns>
    private static GraphicsPath CreateRoundedPath(Rectangle bounds, int radius)
    {
        // Each corner arc is drawn in a square of side 2 × radius. For a Browse button (84 × 32 →
        // rect 83 × 31) with radius 12, the squares are 24 px, which still fits in the 31 px
        // height.
        int diameter = radius * 2;
        GraphicsPath graphicsPath = new GraphicsPath();
        // The arcs run clockwise from the top-left corner (180°–270°) through top-right,
        // bottom-right and bottom-left. GraphicsPath joins consecutive arcs with straight edges.
        graphicsPath.AddArc(bounds.X, bounds.Y, diameter, diameter, 180f, 90f);
        graphicsPath.AddArc(bounds.Right - diameter, bounds.Y, diameter, diameter, 270f, 90f);
        graphicsPath.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
        graphicsPath.AddArc(bounds.X, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
        // Closing the figure adds the final left edge from the bottom-left arc back to the start.
        graphicsPath.CloseFigure();
        return graphicsPath;
    }

    /// <summary>
    /// رسم پنل کلیدهای تغییر وضعیت با گوشه‌های گرد
    /// </summary>
    /// <param name="sender">منبع رسم</param>
    /// <param name="e">آرگومان رسم</param>
    private void TogglePanel_Paint(object sender, PaintEventArgs e)
    {
        // Paints both toggle panels as rounded boxes with radius 12. Unlike the card painters, it
        // has no design-mode check.
        if (!(sender is Panel panel))
        {
            return;
        }
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Falls back to the form's colour when the panel has no parent.
        e.Graphics.Clear(panel.Parent?.BackColor ?? BackColor);
        Rectangle rect = new Rectangle(0, 0, panel.Width - 1, panel.Height - 1);
        Color fillColor = ((currentTheme == ThemeMode.Light) ? Color.White : Color.FromArgb(30, 34, 59));
        Color borderColor = ((currentTheme == ThemeMode.Light) ? Color.FromArgb(225, 225, 244) : Color.FromArgb(49, 52, 77));
        using GraphicsPath path = CreateRoundedPath(rect, 12);
        using SolidBrush brush = new SolidBrush(fillColor);
        using Pen pen = new Pen(borderColor);
        e.Graphics.FillPath(brush, path);
        e.Graphics.DrawPath(pen, path);
    }

    /// <summary>
    /// رویداد تغییر وضعیت کلید تم
    /// </summary>
    /// <param name="sender">منبع رویداد</param>
    /// <param name="e">آرگومان رویداد</param>
    private void ThemeToggle_CheckedChanged(object sender, EventArgs e)
    {
        // Checked means dark. The change goes through ThemeManager, which leads back to this
        // form's OnThemeChanged like any other subscriber.
        if (themeToggle.Checked)
        {
            ThemeManager.ApplyTheme(ThemeMode.Dark);
            return;
        }
        ThemeManager.ApplyTheme(ThemeMode.Light);
    }

    /// <summary>
    /// اعمال ضریب DPI به فونت فرم
    /// </summary>
    private void ApplyDpiFontScale()
    {
        // Fonts are shrunk on high-DPI screens, because AutoScaleMode.Dpi already enlarges the
        // layout.
        float deviceDpi = DpiHelper.GetDeviceDpi(this);
        ScaleInfo scale;
        scale.Factor = 1f;
        // Thresholds are checked from the highest down. For example, 168 dpi fails the 192 test
        // and gets 0.85, so a 10.5 pt font becomes about 8.9 pt.
        if (deviceDpi >= 192f)
        {
            scale.Factor = 0.8f;
        }
        else if (deviceDpi >= 168f)
        {
            scale.Factor = 0.85f;
        }
        else if (deviceDpi >= 144f)
        {
            scale.Factor = 0.9f;
        }
        // A factor of 1, which applies below 144 dpi, leaves the fonts untouched. The tolerance
        // avoids comparing floats exactly.
        if (!(Math.Abs(scale.Factor - 1f) < 0.001f))
        {
            ScaleFonts(this, ref scale);
        }
    }

    /// <summary>
    /// رویداد ایجاد هندل فرم برای اعمال DPI
    /// </summary>
    /// <param name="e">آرگومان رویداد</param>
    protected override void OnHandleCreated(EventArgs e)
    {
        // Scaling waits until the handle exists, because the device DPI is read from this form.
        base.OnHandleCreated(e);
        ApplyDpiFontScale();
    }

    /// <summary>
    /// بارگذاری مقادیر تنظیمات فعلی
    /// </summary>
    private void LoadSettings()
    {
        // Both the text box and currentStorePath start from the same root, so an untouched path is
        // not treated as a change on save.
        currentStorePath = CourseTokenStore.GetStoreRoot();
        pathTextBox.Text = currentStorePath;
        try
        {
            // If reading the startup setting throws, the toggle shows off. Saving with the toggle
            // on will then try to enable startup.
            startupEnabled = AppPathRegistry.IsEnabled();
        }
        catch
        {
            startupEnabled = false;
        }
        // The toggle reflects the global theme, with Checked meaning dark.
        themeToggle.Checked = ThemeManager.GetTheme() == ThemeMode.Dark;
        startupToggle.Checked = startupEnabled;
    }

    /// <summary>
    /// رویداد کلیک روی دکمه مرور مسیر
    /// </summary>
    /// <param name="sender">منبع رویداد</param>
    /// <param name="e">آرگومان رویداد</param>
    private void BrowseButton_Click(object sender, EventArgs e)
    {
        using FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
        // The path is preselected only when the typed folder exists. Otherwise the dialog opens at
        // its default location.
        folderBrowserDialog.Description = string.Empty;
        folderBrowserDialog.ShowNewFolderButton = true;
        if (Directory.Exists(pathTextBox.Text))
        {
            folderBrowserDialog.SelectedPath = pathTextBox.Text;
        }
        if (folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
        {
            // Only OK replaces the text, and the chosen path is trimmed. Nothing is saved until
            // Save is pressed.
            pathTextBox.Text = folderBrowserDialog.SelectedPath.Trim();
        }
    }

    /// <summary>
    /// رویداد کلیک روی دکمه باز کردن مسیر
    /// </summary>
    /// <param name="sender">منبع رویداد</param>
    /// <param name="e">آرگومان رویداد</param>
    private void OpenFolderButton_Click(object sender, EventArgs e)
    {
        // Uses the text box value, which may differ from the saved root if the user edited it
        // without saving.
        string folder = pathTextBox.Text.Trim();
        if (!Directory.Exists(folder))
        {
            // A missing folder only gets an information message. No folder is created here.
            MessageBox.Show(StringTable.Get(-1881720803), StringTable.Get(-1881720726), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            // UseShellExecute hands the folder path to the Windows shell, which opens it in a file
            // window. Any failure to start is swallowed silently.
            Process.Start(new ProcessStartInfo
            {
                FileName = folder,
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// رویداد کلیک روی دکمه ذخیره
    /// </summary>
    /// <param name="sender">منبع رویداد</param>
    /// <param name="e">آرگومان رویداد</param>
    private void SaveButton_Click(object sender, EventArgs e)
    {
        // Nothing further happens when validation or writing fails. SaveSettings has already shown
        // the error and the form stays open.
        if (!SaveSettings())
        {
            return;
        }
        if (restartRequired)
        {
            // A written store root or startup change leads to a full relaunch instead of returning
            // OK to the caller.
            Program2.RelaunchApplication();
        }
        else
        {
            base.DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>
    /// ذخیره تنظیمات مسیر و استارتاپ ویندوز
    /// </summary>
    /// <returns>درست اگر تنظیمات با موفقیت ذخیره شوند</returns>
    private bool SaveSettings()
    {
        // Surrounding whitespace is dropped before the value is compared and saved.
        string storePath = pathTextBox.Text.Trim();
        // restartRequired is not reset here: a change that an earlier, failed save already made
        // (a moved store root) still needs the relaunch.
        if (string.IsNullOrWhiteSpace(storePath))
        {
            // An empty or whitespace-only path is rejected before anything is written.
            MessageBox.Show(StringTable.Get(-1881720741), StringTable.Get(-1881726850), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return false;
        }
        // Case is ignored, so changing only letter case, such as D:\Data to d:\data, counts as no
        // change and skips SetStoreRoot.
        if (!string.Equals(storePath, currentStorePath, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                CourseTokenStore.SetStoreRoot(storePath);
                try
                {
                    // Logging errors are ignored so they cannot undo a store root that
                    // SetStoreRoot has already accepted.
                    Logger.UpdateLogDirectory();
                    Logger.LogInfo(StringTable.Get(-1881720398), null, null);
                }
                catch
                {
                }
                // Updated only after SetStoreRoot succeeds. A later save then compares against the
                // new root.
                currentStorePath = storePath;
                restartRequired = true;
            }
            catch (Exception ex)
            {
                // A failed SetStoreRoot shows the exception message and stops before the startup
                // setting is considered.
                MessageBox.Show(StringTable.Get(-1881720439) + ex.Message, StringTable.Get(-1881726850), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
        }
        // The startup step runs only when the toggle differs from the last known state.
        bool startupChecked = startupToggle.Checked;
        if (startupChecked != startupEnabled)
        {
            try
            {
                AppPathRegistry.SetEnabled(startupChecked);
                // Logs the new state and the executable's file name as a key/value entry.
                Logger.LogInfo(StringTable.Get(-1881720366), new PreferenceEntry<string, string>(startupChecked ? StringTable.Get(-1881720546) : StringTable.Get(-1881720536), Path.GetFileName(Application.ExecutablePath)), null);
                // Updated only after the registry call succeeds, so a retry after a failure
                // attempts the change again.
                startupEnabled = startupChecked;
                restartRequired = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(StringTable.Get(-1881720574) + ex.Message, StringTable.Get(-1881720129), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// تخریب منابع فرم
    /// </summary>
    /// <param name="disposing">درست اگر منابع مدیریت شده تخلیه شوند</param>
    protected override void Dispose(bool disposing)
    {
        // Only the designer container is released here. The base class disposes the child
        // controls.
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// ایجاد و چیدمان کامپوننت‌های فرم
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        base.AutoScaleDimensions = new SizeF(96f, 96f);
        base.AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Color.FromArgb(246, 248, 252);
        base.ClientSize = new Size(684, 590);
        base.FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        base.Name = StringTable.Get(-1881720182);
        ShowInTaskbar = false;
        Font = new Font(StringTable.Get(-1881688559), 9f);
        StartPosition = FormStartPosition.CenterParent;
        RightToLeft = RightToLeft.No;
        RightToLeftLayout = true;
        Text = StringTable.Get(-1881720772);
        headerPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 116,
            BackColor = Color.FromArgb(97, 130, 246)
        };
        headerPanel.Paint += HeaderPanel_Paint;
        headerTitleLabel = new Label
        {
            Text = StringTable.Get(-1881720772),
            Location = new Point(420, 32),
            Size = new Size(230, 32),
            TextAlign = ContentAlignment.MiddleRight,
            BackColor = Color.Transparent,
            ForeColor = Color.White,
            Font = new Font(StringTable.Get(-1881688559), 15f, FontStyle.Bold)
        };
        headerSubtitleLabel = new Label
        {
            Text = StringTable.Get(-1881720065),
            Location = new Point(345, 68),
            Size = new Size(300, 28),
            TextAlign = ContentAlignment.MiddleRight,
            BackColor = Color.Transparent,
            ForeColor = Color.FromArgb(245, 247, 255),
            Font = new Font(StringTable.Get(-1881688559), 10.5f)
        };
        headerIconLabel = new Label
        {
            Text = StringTable.Get(-1881720270),
            Location = new Point(38, 24),
            Size = new Size(76, 76),
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent,
            ForeColor = Color.FromArgb(230, 236, 255),
            Font = new Font(StringTable.Get(-1881724268), 45f)
        };
        headerPanel.Controls.Add(headerTitleLabel);
        headerPanel.Controls.Add(headerSubtitleLabel);
        headerPanel.Controls.Add(headerIconLabel);
        contentPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(246, 248, 252)
        };
        storageCard = new Panel
        {
            Location = new Point(20, 18),
            Size = new Size(644, 150),
            BackColor = Color.White
        };
        storageCard.Paint += CardPanel_Paint;
        storageTitleLabel = new Label
        {
            Text = StringTable.Get(-1881720275),
            Location = new Point(418, 22),
            Size = new Size(205, 26),
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = Color.FromArgb(17, 24, 39),
            Font = new Font(StringTable.Get(-1881688559), 9.5f, FontStyle.Bold)
        };
        pathTextBox = new TextBox
        {
            Location = new Point(24, 58),
            Size = new Size(392, 28),
            Name = StringTable.Get(-1881720212),
            TabIndex = 0,
            RightToLeft = RightToLeft.No,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font(StringTable.Get(-1881673614), 9.5f)
        };
        browseButton = new Button
        {
            Text = StringTable.Get(-1881720230),
            Location = new Point(442, 56),
            Size = new Size(84, 32),
            Name = StringTable.Get(-1881719879),
            TabIndex = 1,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(97, 130, 246),
            ForeColor = Color.White,
            Font = new Font(StringTable.Get(-1881688559), 9f, FontStyle.Bold)
        };
        browseButton.FlatAppearance.BorderSize = 0;
        browseButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(82, 108, 225);
        browseButton.Paint += RoundedButton_Paint;
        browseButton.MouseEnter += Button_MouseEnter;
        browseButton.MouseLeave += Button_MouseLeave;
        browseButton.Click += BrowseButton_Click;
        openFolderButton = new Button
        {
            Text = StringTable.Get(-1881719895),
            Location = new Point(532, 56),
            Size = new Size(84, 32),
            Name = StringTable.Get(-1881719928),
            TabIndex = 2,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            ForeColor = Color.FromArgb(97, 130, 246),
            Font = new Font(StringTable.Get(-1881688559), 8.6f, FontStyle.Bold)
        };
        openFolderButton.FlatAppearance.BorderSize = 1;
        openFolderButton.FlatAppearance.BorderColor = Color.FromArgb(97, 130, 246);
        openFolderButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(241, 244, 255);
        openFolderButton.Paint += RoundedButton_Paint;
        openFolderButton.MouseEnter += Button_MouseEnter;
        openFolderButton.MouseLeave += Button_MouseLeave;
        openFolderButton.Click += OpenFolderButton_Click;
        pathHintPanel = new Panel
        {
            Location = new Point(24, 104),
            Size = new Size(592, 32),
            BackColor = Color.FromArgb(243, 246, 255)
        };
        pathHintPanel.Paint += HintPanel_Paint;
        pathHintIconLabel = new Label
        {
            Text = StringTable.Get(-1881719812),
            Location = new Point(551, 4),
            Size = new Size(25, 24),
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(97, 130, 246),
            Font = new Font(StringTable.Get(-1881673614), 11f, FontStyle.Bold)
        };
        pathHintLabel = new Label
        {
            Text = StringTable.Get(-1881719817),
            Location = new Point(45, 4),
            Size = new Size(505, 24),
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = Color.FromArgb(55, 65, 81),
            Name = StringTable.Get(-1881671798),
            Font = new Font(StringTable.Get(-1881688559), 9f)
        };
        pathHintPanel.Controls.Add(pathHintIconLabel);
        pathHintPanel.Controls.Add(pathHintLabel);
        storageCard.Controls.Add(storageTitleLabel);
        storageCard.Controls.Add(pathTextBox);
        storageCard.Controls.Add(browseButton);
        storageCard.Controls.Add(openFolderButton);
        storageCard.Controls.Add(pathHintPanel);
        preferencesCard = new Panel
        {
            Location = new Point(20, 184),
            Size = new Size(644, 216),
            BackColor = Color.White
        };
        preferencesCard.Paint += CardPanel_Paint;
        themeTitleLabel = new Label
        {
            Text = StringTable.Get(-1881719944),
            Location = new Point(454, 18),
            Size = new Size(168, 26),
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = Color.FromArgb(17, 24, 39),
            Font = new Font(StringTable.Get(-1881688559), 9.5f, FontStyle.Bold)
        };
        themeDescriptionLabel = new Label
        {
            Text = StringTable.Get(-1881719965),
            Location = new Point(350, 47),
            Size = new Size(272, 24),
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = Color.FromArgb(100, 104, 128),
            Font = new Font(StringTable.Get(-1881688559), 8.5f)
        };
        themeTogglePanel = new Panel
        {
            Location = new Point(24, 20),
            Size = new Size(250, 52),
            BackColor = Color.White
        };
        themeTogglePanel.Paint += TogglePanel_Paint;
        lightIconLabel = new Label
        {
            Text = StringTable.Get(-1881717598),
            Location = new Point(10, 11),
            Size = new Size(28, 28),
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(245, 158, 11),
            Font = new Font(StringTable.Get(-1881724268), 14f)
        };
        lightLabel = new Label
        {
            Text = StringTable.Get(-1881717603),
            Location = new Point(38, 13),
            Size = new Size(52, 26),
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(31, 32, 66),
            Font = new Font(StringTable.Get(-1881688559), 8.5f, FontStyle.Bold)
        };
        themeToggle = new ToggleSwitch
        {
            Name = StringTable.Get(-1881717622),
            Location = new Point(96, 11),
            Size = new Size(58, 30),
            TabIndex = 3
        };
        themeToggle.CheckedChanged += ThemeToggle_CheckedChanged;
        darkLabel = new Label
        {
            Text = StringTable.Get(-1881717508),
            Location = new Point(158, 13),
            Size = new Size(44, 26),
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(31, 32, 66),
            Font = new Font(StringTable.Get(-1881688559), 8.5f, FontStyle.Bold)
        };
        darkIconLabel = new Label
        {
            Text = StringTable.Get(-1881717523),
            Location = new Point(208, 11),
            Size = new Size(28, 28),
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(71, 85, 105),
            Font = new Font(StringTable.Get(-1881724268), 15f)
        };
        themeTogglePanel.Controls.Add(lightIconLabel);
        themeTogglePanel.Controls.Add(lightLabel);
        themeTogglePanel.Controls.Add(themeToggle);
        themeTogglePanel.Controls.Add(darkLabel);
        themeTogglePanel.Controls.Add(darkIconLabel);
        separatorPanel = new Panel
        {
            Location = new Point(24, 94),
            Size = new Size(596, 1),
            BackColor = Color.FromArgb(225, 225, 244)
        };
        startupTitleLabel = new Label
        {
            Text = StringTable.Get(-1881717532),
            Location = new Point(410, 112),
            Size = new Size(212, 26),
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = Color.FromArgb(17, 24, 39),
            Font = new Font(StringTable.Get(-1881688559), 9.5f, FontStyle.Bold)
        };
        startupDescriptionLabel = new Label
        {
            Text = StringTable.Get(-1881717709),
            Location = new Point(292, 142),
            Size = new Size(330, 24),
            TextAlign = ContentAlignment.MiddleRight,
            RightToLeft = RightToLeft.Yes,
            BackColor = Color.Transparent,
            ForeColor = Color.FromArgb(100, 104, 128),
            Font = new Font(StringTable.Get(-1881688559), 8.5f)
        };
        startupTogglePanel = new Panel
        {
            Location = new Point(24, 132),
            Size = new Size(250, 52),
            BackColor = Color.White
        };
        startupTogglePanel.Paint += TogglePanel_Paint;
        startupOffLabel = new Label
        {
            Text = StringTable.Get(-1881717690),
            Location = new Point(38, 13),
            Size = new Size(52, 26),
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(71, 85, 105),
            Font = new Font(StringTable.Get(-1881688559), 8.5f, FontStyle.Bold)
        };
        startupToggle = new ToggleSwitch
        {
            Name = StringTable.Get(-1881717331),
            Location = new Point(96, 11),
            Size = new Size(58, 30)
        };
        startupToggle.SetOnColor(Color.FromArgb(88, 48, 190));
        startupToggle.TabIndex = 4;
        startupOnLabel = new Label
        {
            Text = StringTable.Get(-1881725618),
            Location = new Point(158, 13),
            Size = new Size(44, 26),
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(88, 48, 190),
            Font = new Font(StringTable.Get(-1881688559), 8.5f, FontStyle.Bold)
        };
        startupTogglePanel.Controls.Add(startupOffLabel);
        startupTogglePanel.Controls.Add(startupToggle);
        startupTogglePanel.Controls.Add(startupOnLabel);
        preferencesCard.Controls.Add(themeTitleLabel);
        preferencesCard.Controls.Add(themeDescriptionLabel);
        preferencesCard.Controls.Add(themeTogglePanel);
        preferencesCard.Controls.Add(separatorPanel);
        preferencesCard.Controls.Add(startupTitleLabel);
        preferencesCard.Controls.Add(startupDescriptionLabel);
        preferencesCard.Controls.Add(startupTogglePanel);
        contentPanel.Controls.Add(storageCard);
        contentPanel.Controls.Add(preferencesCard);
        footerPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 62,
            BackColor = Color.FromArgb(246, 248, 252)
        };
        footerHintLabel = new Label
        {
            Text = StringTable.Get(-1881717347),
            Dock = DockStyle.Left,
            Width = 340,
            Height = 62,
            ForeColor = Color.FromArgb(107, 114, 128),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(20, 0, 0, 0),
            AutoEllipsis = true
        };
        footerButtonsPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            Width = 290,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(0, 13, 20, 10)
        };
        saveButton = new Button
        {
            Text = StringTable.Get(-1881717271),
            Size = new Size(120, 36),
            Name = StringTable.Get(-1881717294),
            TabIndex = 5,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(97, 130, 246),
            ForeColor = Color.White,
            Font = new Font(StringTable.Get(-1881688559), 9f, FontStyle.Bold)
        };
        saveButton.FlatAppearance.BorderSize = 0;
        saveButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(82, 108, 225);
        saveButton.Paint += RoundedButton_Paint;
        saveButton.MouseEnter += Button_MouseEnter;
        saveButton.MouseLeave += Button_MouseLeave;
        saveButton.Click += SaveButton_Click;
        cancelButton = new Button
        {
            Text = StringTable.Get(-1881735167),
            Size = new Size(100, 36),
            Name = StringTable.Get(-1881683728),
            TabIndex = 6,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            ForeColor = Color.FromArgb(31, 41, 55),
            Font = new Font(StringTable.Get(-1881688559), 9f, FontStyle.Bold)
        };
        cancelButton.FlatAppearance.BorderSize = 1;
        cancelButton.FlatAppearance.BorderColor = Color.FromArgb(209, 213, 219);
        cancelButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(243, 244, 246);
        cancelButton.Paint += RoundedButton_Paint;
        cancelButton.MouseEnter += Button_MouseEnter;
        cancelButton.MouseLeave += Button_MouseLeave;
        cancelButton.Click += delegate
        {
            base.DialogResult = DialogResult.Cancel;
            Close();
        };
        footerButtonsPanel.Controls.Add(cancelButton);
        footerButtonsPanel.Controls.Add(saveButton);
        footerPanel.Controls.Add(footerButtonsPanel);
        footerPanel.Controls.Add(footerHintLabel);
        Controls.Add(contentPanel);
        Controls.Add(footerPanel);
        Controls.Add(headerPanel);
        base.Icon = ImageResources.ResourceIcon();
    }

    /// <summary>
    /// Adds nothing beyond the base OnLoad, which raises the Load event.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
    }

    /// <summary>
    /// تنظیم فونت‌ها بر اساس ضریب DPI
    /// </summary>
    /// <param name="target">کنترل برای تنظیم</param>
    /// <param name="scale">ساختار داده‌های DPI</param>
    private static void ScaleFonts(Control target, ref ScaleInfo scale)
    {
        // A child that inherits its parent's font already carries the parent's factor, so only a
        // font of the control's own is scaled.
        if (target.Font != null && (target.Parent == null || !ReferenceEquals(target.Font, target.Parent.Font)))
        {
            Font font = target.Font;
            // The new font keeps the family, style and unit and multiplies only the size. For
            // example, 9 pt at a factor of 0.9 becomes 8.1 pt.
            target.Font = new Font(font.FontFamily, font.Size * scale.Factor, font.Style, font.Unit);
        }
        // Recurses through every child, so controls nested in panels and cards are reached too.
        foreach (Control control in target.Controls)
        {
            ScaleFonts(control, ref scale);
        }
    }

    /// <summary>
    /// A one-field holder for the scale factor, passed by ref through the recursive ScaleFonts
    /// calls.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct ScaleInfo
    {
        public float Factor;
    }
}
