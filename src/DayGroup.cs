using System.Collections.Generic;
using System.Windows.Forms;

/// <summary>One day group card of the lesson list and the controls that show it.</summary>
public sealed class DayGroup
{
    public string Heading;
    public List<Lesson> Items;
    public bool IsExpanded;
    public Panel CardPanel;
    public Panel ThumbnailPanel;
    public Label TitleLabel;
    public Label BadgeLabel;
    public Label CountLabel;
    public Panel ImagePanel;
    public Panel SelectionPanel;
    public Panel BorderPanel;
}
