using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

public sealed class DateInputDialog : Form
{
    /// <summary>
    /// Keeps its default value until the apply handler accepts input, so callers should read it
    /// only after the dialog returns OK.
    /// </summary>
    private DateTime selectedDate;
    private System.ComponentModel.IContainer components;
    private Label headingLabel;
    private Label promptLabel;
    private TextBox valueTextBox;
    private Button applyButton;
    private Button cancelButton;
    private Label errorLabel;
    private Panel cardPanel;

    public DateInputDialog()
    {
        InitializeComponent();
        // Runs after InitializeComponent because it recolours controls that only exist once that
        // method has created them.
        ApplyTheme();
        // Enter runs the apply handler, and Escape closes the dialog as cancelled.
        AcceptButton = applyButton;
        CancelButton = cancelButton;
        applyButton.Click += OnApplyClick;
        cancelButton.Click += OnCancelClick;
    }

    public DateTime GetSelectedDate()
    {
        return selectedDate;
    }

    private void SetSelectedDate(DateTime selectedDate)
    {
        this.selectedDate = selectedDate;
    }

    private void ApplyTheme()
    {
        BackColor = Color.FromArgb(250, 249, 254);
        cardPanel.BackColor = Color.White;
        headingLabel.ForeColor = Color.FromArgb(30, 41, 59);
        promptLabel.ForeColor = Color.FromArgb(71, 85, 105);
        applyButton.BackColor = Color.FromArgb(97, 130, 246);
        applyButton.ForeColor = Color.White;
        applyButton.FlatAppearance.BorderSize = 0;
        cancelButton.BackColor = Color.FromArgb(241, 245, 249);
        cancelButton.ForeColor = Color.FromArgb(51, 65, 85);
        cancelButton.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
        valueTextBox.BackColor = Color.White;
        valueTextBox.ForeColor = Color.FromArgb(15, 23, 42);
    }

    private void OnApplyClick(object? sender, EventArgs e)
    {
        // On failure the message is shown in the hidden error label and the dialog stays open for
        // another try.
        if (!ScriptBridge.TryGetExpiry(valueTextBox.Text, out DateTime parsedDate, out string errorMessage))
        {
            errorLabel.Text = errorMessage;
            errorLabel.Visible = true;
            return;
        }

        SetSelectedDate(parsedDate);
        // The date is stored before the result is set, so a caller that reads it after an OK
        // result gets the parsed value.
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The form lays out right-to-left and mirrors its layout, but the text box is kept
    /// left-to-right.
    /// </summary>
    private void InitializeComponent()
    {
        headingLabel = new Label();
        promptLabel = new Label();
        valueTextBox = new TextBox();
        applyButton = new Button();
        cancelButton = new Button();
        errorLabel = new Label();
        cardPanel = new Panel();
        cardPanel.SuspendLayout();
        SuspendLayout();
        headingLabel.Font = new Font(StringTable.Get(-1881688559), 10F, FontStyle.Bold);
        headingLabel.Location = new Point(27, 15);
        headingLabel.Name = StringTable.Get(-1881688271);
        headingLabel.Size = new Size(357, 28);
        headingLabel.TabIndex = 0;
        headingLabel.Text = StringTable.Get(-1881735005);
        headingLabel.TextAlign = ContentAlignment.MiddleCenter;
        promptLabel.Font = new Font(StringTable.Get(-1881688559), 9F);
        promptLabel.Location = new Point(27, 50);
        promptLabel.Name = StringTable.Get(-1881734920);
        promptLabel.Size = new Size(357, 25);
        promptLabel.TabIndex = 1;
        promptLabel.Text = StringTable.Get(-1881734922);
        promptLabel.TextAlign = ContentAlignment.MiddleCenter;
        valueTextBox.Font = new Font(StringTable.Get(-1881735109), 13F, FontStyle.Bold);
        valueTextBox.Location = new Point(27, 88);
        valueTextBox.Name = StringTable.Get(-1881735128);
        valueTextBox.RightToLeft = RightToLeft.No;
        valueTextBox.Size = new Size(357, 28);
        valueTextBox.TabIndex = 2;
        valueTextBox.TextAlign = HorizontalAlignment.Center;
        applyButton.Cursor = Cursors.Hand;
        applyButton.FlatStyle = FlatStyle.Flat;
        applyButton.Font = new Font(StringTable.Get(-1881688559), 9F);
        applyButton.Location = new Point(164, 178);
        applyButton.Name = StringTable.Get(-1881673401);
        applyButton.Size = new Size(220, 40);
        applyButton.TabIndex = 3;
        applyButton.Text = StringTable.Get(-1881735130);
        applyButton.UseVisualStyleBackColor = false;
        cancelButton.Cursor = Cursors.Hand;
        cancelButton.FlatStyle = FlatStyle.Flat;
        cancelButton.Font = new Font(StringTable.Get(-1881688559), 9F);
        cancelButton.Location = new Point(27, 178);
        cancelButton.Name = StringTable.Get(-1881683728);
        cancelButton.Size = new Size(120, 40);
        cancelButton.TabIndex = 4;
        cancelButton.Text = StringTable.Get(-1881735167);
        cancelButton.UseVisualStyleBackColor = false;
        errorLabel.Font = new Font(StringTable.Get(-1881688559), 8F);
        errorLabel.ForeColor = Color.Firebrick;
        errorLabel.Location = new Point(27, 131);
        errorLabel.Name = StringTable.Get(-1881735054);
        errorLabel.Size = new Size(357, 23);
        errorLabel.TabIndex = 5;
        errorLabel.TextAlign = ContentAlignment.MiddleCenter;
        errorLabel.Visible = false;
        cardPanel.BackColor = Color.White;
        cardPanel.Controls.Add(errorLabel);
        cardPanel.Controls.Add(cancelButton);
        cardPanel.Controls.Add(applyButton);
        cardPanel.Controls.Add(valueTextBox);
        cardPanel.Controls.Add(promptLabel);
        cardPanel.Controls.Add(headingLabel);
        cardPanel.Location = new Point(12, 12);
        cardPanel.Name = StringTable.Get(-1881673399);
        cardPanel.Size = new Size(413, 249);
        cardPanel.TabIndex = 0;
        AutoScaleDimensions = new SizeF(6F, 17F);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.FromArgb(250, 249, 254);
        ClientSize = new Size(437, 273);
        Controls.Add(cardPanel);
        Font = new Font(StringTable.Get(-1881688559), 8.25F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = StringTable.Get(-1881735069);
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        StartPosition = FormStartPosition.CenterParent;
        Text = StringTable.Get(-1881735093);
        cardPanel.ResumeLayout(false);
        cardPanel.PerformLayout();
        ResumeLayout(false);
    }

    private void OnCancelClick(object? sender, EventArgs e)
    {
        // No date is stored here, so the selected date keeps its previous value.
        DialogResult = DialogResult.Cancel;
    }
}
