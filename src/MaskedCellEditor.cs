using System;
using System.Windows.Forms;

/// <summary>The editor of a MaskedTextBoxCell: a masked text box hosted by the grid.</summary>
public sealed class MaskedCellEditor : MaskedTextBox, IDataGridViewEditingControl
{
    public DataGridView EditingControlDataGridView { get; set; }

    public object EditingControlFormattedValue
    {
        get
        {
            return Text;
        }
        set
        {
            Text = value?.ToString();
        }
    }

    public int EditingControlRowIndex { get; set; }

    public bool EditingControlValueChanged { get; set; }

    public Cursor EditingPanelCursor => Cursor;

    public bool RepositionEditingControlOnValueChange => false;

    public void ApplyCellStyleToEditingControl(DataGridViewCellStyle dataGridViewCellStyle)
    {
        Font = dataGridViewCellStyle.Font;
        ForeColor = dataGridViewCellStyle.ForeColor;
        BackColor = dataGridViewCellStyle.BackColor;
    }

    public bool EditingControlWantsInputKey(Keys keyData, bool dataGridViewWantsInputKey)
    {
        switch (keyData & Keys.KeyCode)
        {
            case Keys.Left:
            case Keys.Right:
            case Keys.Home:
            case Keys.End:
                return true;
            default:
                return !dataGridViewWantsInputKey;
        }
    }

    public object GetEditingControlFormattedValue(DataGridViewDataErrorContexts context)
    {
        return EditingControlFormattedValue;
    }

    public void PrepareEditingControlForEdit(bool selectAll)
    {
        if (selectAll)
        {
            SelectAll();
        }
    }

    protected override void OnTextChanged(EventArgs e)
    {
        EditingControlValueChanged = true;
        EditingControlDataGridView?.NotifyCurrentCellDirty(true);
        base.OnTextChanged(e);
    }
}
