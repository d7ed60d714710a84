/*
 * Holds mining profile settings as public fields with defaults set in their initializers, plus a
 * store of profiles with a version and an active slot.
 */
using System.Collections.Generic;

public class MiningProfile
{
    public string Name = "Everyday mining";
    public int GpuPercent = 70, CpuPercent = 100, DisplayMinutes = 10, SleepMinutes = 30;
    /// <summary>
    /// The default pause and resume thresholds, 84 and 74, are 10 apart.
    /// </summary>
    public int PauseTemperature = 84, ResumeTemperature = 74, ResumeDelaySeconds = 6;
    public bool PreventSleep = true, DisableScreenSaver;
    public bool KeepDisplayOn;
    public string Priority = "BelowNormal";
    public List<string> Launchers = new List<string>{"Steam"};
    public List<string> CustomRoots = new List<string>();
    public List<string> PauseEntries = new List<string>();
    public List<string> ExcludeEntries = new List<string>();
    public List<string> ExcludeFolderNames = new List<string>();
}
public class MiningProfileStore
{
    public int Version = 1, ActiveSlot;
    public List<MiningProfile> Profiles = new List<MiningProfile>();
}
