/*
 * A fixed-size form whose setup only sets font scaling, size, margin, an icon from resources, and
 * one StringTable text as both name and caption.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

public sealed class MainForm5 : Form
{
	private IContainer components;

	public MainForm5()
	{
		InitializeComponent();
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
		ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm5));
		base.SuspendLayout();
		base.AutoScaleDimensions = new SizeF(7f, 15f);
		base.AutoScaleMode = AutoScaleMode.Font;
		base.ClientSize = new Size(785, 396);
		base.Icon = (Icon)resources.GetObject(StringTable.czn(-1881689679));
		base.Margin = new Padding(4, 3, 4, 3);
		base.Name = StringTable.czn(-1881683676);
		this.Text = StringTable.czn(-1881683676);
		base.ResumeLayout(false);
	}
}
