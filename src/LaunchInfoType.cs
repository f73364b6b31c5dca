/// <summary>
/// Names the kinds of launch information: process start fields plus EAC, Anticheat and Fortnite
/// entries.
/// </summary>
public enum LaunchInfoType
{
    FileName,
    Arguments,
    WorkingDirectory,
    EAC,
    Anticheat,
    Fortnite
}
