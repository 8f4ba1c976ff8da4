using System.Collections.Generic;

/// <summary>One lesson of a course's list.</summary>
public sealed class Lesson
{
    public int Index { get; set; }

    public string Title { get; set; }

    public string Description { get; set; }

    public string VideoUrl { get; set; }

    public int? DurationSeconds { get; set; }

    public string GroupTitle { get; set; }

    public List<UpdateSource> Attachments { get; } = new List<UpdateSource>();
}

/// <summary>A lesson as the older session list (CourseSessionsResponse) carries it.</summary>
public sealed class LessonDto
{
    public int? hiw { get; set; }

    public int hip { get; set; }

    public string hiq { get; set; }

    public string his { get; set; }

    public string hir { get; set; }

    public int? hit { get; set; }

    public string hiu { get; set; }

    public List<UpdateSource> hiv { get; set; }
}

public sealed class CourseSessionsResponse
{
    public List<LessonDto> Sessions { get; set; }
}
