using System.Collections.Generic;
using System.Windows.Forms;

/// <summary>One day group card of the lesson list and the controls that show it.</summary>
public sealed class DayGroup
{
    public string Heading;
    public List<Lesson> Items;
    public bool IsExpanded;
    public Panel CardPanel;
    public Panel HeaderPanel;
    public Label TitleLabel;
    public Label DurationLabel;
    public Label CountLabel;
    public Panel RowsPanel;
    public Panel ProgressTrack;
    public Panel ProgressFill;
}
