/*
 * Makes a grid text cell edit through a MaskedCellEditor, which takes its mask and prompt
 * character from the owning SeparatedTextColumn before it gets the cell's current value as text.
 */
using System;
using System.Windows.Forms;

public sealed class MaskedTextBoxCell : DataGridViewTextBoxCell
{
	public override void InitializeEditingControl(int rowIndex, object initialFormattedValue, DataGridViewCellStyle dataGridViewCellStyle)
	{
		base.InitializeEditingControl(rowIndex, initialFormattedValue, dataGridViewCellStyle);
		MaskedCellEditor editor = base.DataGridView.EditingControl as MaskedCellEditor;
		SeparatedTextColumn column = base.OwningColumn as SeparatedTextColumn;
		// Outside a SeparatedTextColumn the editor keeps whatever the base initialization set,
		// with no mask applied.
		if (column == null)
		{
			return;
		}
		if (editor != null)
		{
			editor.Mask = column.GetMask();
			editor.PromptChar = column.GetPromptChar();
			// A null cell value gives the editor null text.
			editor.Text = base.Value?.ToString();
		}
	}

	public override Type EditType
	{
		get
		{
			return typeof(MaskedCellEditor);
		}
	}

	public override Type ValueType
	{
		get
		{
			return typeof(string);
		}
	}
}
