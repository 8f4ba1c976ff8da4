/*
 * Shows one URL in a WebView2 control that fills the form. On Load it creates a WebView2
 * environment with a user data folder under local application data, waits for the core to
 * initialize, turns off default context menus and developer tools, then navigates. Any failure is
 * shown in an error message box.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.IO;
using System.Windows.Forms;

public sealed class WebViewForm : Form
{
    private readonly string _url;
    private System.ComponentModel.IContainer components;
    private WebView2 wvMain;

    public WebViewForm(string url, string title)
    {
        _url = url;
        InitializeComponent();

        // A blank or whitespace title falls back to the same default text that InitializeComponent
        // sets.
        this.Text = string.IsNullOrWhiteSpace(title) ? "مشغل ايزاتيس" : title;
    }

    private async void WebViewForm_Load(object sender, EventArgs e)
    {
        try
        {
            string userData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PririRel",
                "WebView2");

            Directory.CreateDirectory(userData);

            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userData);
            await wvMain.EnsureCoreWebView2Async(env);

            wvMain.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            wvMain.CoreWebView2.Settings.AreDevToolsEnabled = false;

            // Source is set only after EnsureCoreWebView2Async completes, so navigation runs in
            // the custom environment.
            wvMain.Source = new Uri(_url);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WebViewForm));
        this.wvMain = new Microsoft.Web.WebView2.WinForms.WebView2();
        ((System.ComponentModel.ISupportInitialize)(this.wvMain)).BeginInit();
        this.SuspendLayout();
        // 
        // wvMain
        // 
        this.wvMain.AllowExternalDrop = false;
        this.wvMain.CreationProperties = null;
        this.wvMain.DefaultBackgroundColor = System.Drawing.Color.White;
        this.wvMain.Dock = System.Windows.Forms.DockStyle.Fill;
        this.wvMain.Location = new System.Drawing.Point(0, 0);
        this.wvMain.Name = "wvMain";
        this.wvMain.Size = new System.Drawing.Size(1200, 961);
        this.wvMain.TabIndex = 0;
        this.wvMain.ZoomFactor = 1D;
        // 
        // WebViewForm
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(1200, 961);
        this.Controls.Add(this.wvMain);
        this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
        this.Name = "BrowserForm";
        this.RightToLeft = System.Windows.Forms.RightToLeft.No;
        this.RightToLeftLayout = true;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "مشغل ايزاتيس";
        this.Load += new System.EventHandler(this.WebViewForm_Load);
        ((System.ComponentModel.ISupportInitialize)(this.wvMain)).EndInit();
        this.ResumeLayout(false);
    }
}
