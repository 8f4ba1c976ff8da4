using System.Windows.Forms;

/// <summary>
/// Grid column whose cells are masked text boxes, with a caption and a separator character that
/// default to '-'.
/// </summary>
public sealed class SeparatedTextColumn : DataGridViewColumn
{
    private string caption = StringTable.czn(-1881725998);

    private char separator = '-';

    public SeparatedTextColumn()
        : base(new MaskedTextBoxCell()) { }

    public string GetCaption()
    {
        return caption;
    }

    public void SetCaption(string value)
    {
        caption = value;
    }

    public char GetSeparator()
    {
        return separator;
    }

    public void SetSeparator(char value)
    {
        separator = value;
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
