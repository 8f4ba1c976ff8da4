using System.Windows.Forms;

/// <summary>
/// Grid column whose cells are masked text boxes, with a mask and a prompt character that
/// default to '-'.
/// </summary>
public sealed class SeparatedTextColumn : DataGridViewColumn
{
    private string mask = StringTable.czn(-1881725998);

    private char promptChar = '-';

    public SeparatedTextColumn()
        : base(new MaskedTextBoxCell()) { }

    public string GetMask()
    {
        return mask;
    }

    public void SetMask(string value)
    {
        mask = value;
    }

    public char GetPromptChar()
    {
        return promptChar;
    }

    public void SetPromptChar(char value)
    {
        promptChar = value;
    }

    public override DataGridViewCell? CellTemplate
    {
        get
        {
            return base.CellTemplate;
        }
        set
        {
            // Null is accepted, which clears the template; other types are rejected with
            // InvalidCastException.
            if (value != null && !typeof(MaskedTextBoxCell).IsAssignableFrom(value.GetType()))
            {
                throw new InvalidCastException(StringTable.czn(-1881720592));
            }

            base.CellTemplate = value;
        }
    }
}
