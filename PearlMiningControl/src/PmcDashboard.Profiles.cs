/*
 * Manages named mining profiles stored as JSON in the root folder, and builds the power and
 * game-priority pages that edit them. InitializeProfiles loads the store, or creates it from an
 * older rules file, before BuildPowerProfiles lays out both pages. LoadProfileEditor copies one
 * profile into shared editor controls and the three pickers, with fillingProfile set so the
 * pickers' change handlers stay quiet. SaveProfileEditor turns the controls back into a new
 * profile, makes it active, writes the file through a temporary copy and reloads the editor.
 * Profile edits are refused while mining is starting or stopping or a profile request is pending.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public partial class PmcDashboard : Form, IBelterelWindowFrame {
    private void AddProfileControls(Panel page, ComboBox picker) {
        // Both buttons act on the picker's index at click time, so they follow later selection
        // changes without being rebuilt.
        Button add=Button("+ New",Color.White,Green); add.SetBounds(picker.Right+68,picker.Top-3,105,42); add.AccessibleName="Add power profile";
        add.Click+=delegate { EditProfileCollection(picker.SelectedIndex,false); }; page.Controls.Add(add);
        Button deleteButton=Button("Delete",Color.White,Green); deleteButton.SetBounds(picker.Right+185,picker.Top-3,105,42); deleteButton.AccessibleName="Delete selected power profile";
        deleteButton.Click+=delegate { EditProfileCollection(picker.SelectedIndex,true); }; page.Controls.Add(deleteButton);
        // Registering the delete button lets UpdateProfileDeleteButtons include it whenever the
        // profile list changes.
        profileDeleteButtons.Add(deleteButton); UpdateProfileDeleteButtons();
    }
    private void EditProfileCollection(int selected,bool remove) {
        // A non-empty pendingProfileRequest means a live profile change is still in progress, so
        // the collection must not shift under it.
        if(stopping||DateTime.UtcNow<launchingUntil||pendingProfileRequest!="") { ProfileFeedback("Wait for the current mining change."); return; }
        // InitializeProfiles rejects a store with no profiles, so deleting the last one would make
        // the file unloadable on the next start.
        if(remove&&profileStore.Profiles.Count<=1) { ProfileFeedback("Keep at least one mode."); return; }
        if(remove&&live&&selected==profileStore.ActiveSlot) { ProfileFeedback("Apply another mode before deleting the active mode."); return; }
        // No is the default button, and any answer other than Yes cancels the delete.
        if(remove&&MessageBox.Show(this,"Delete mode ‘"+profileStore.Profiles[selected].Name+"’?","Delete mode",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes) return;
        // The snapshot is taken before any change, so a failure in Add, Remove or the file write
        // can restore the in-memory store.
        string snapshot=json.Serialize(profileStore);
        try {
            int newSelection = remove ? PmcProfileCollection.Remove(profileStore,selected) : PmcProfileCollection.Add(profileStore,selected);
            SaveProfileFile(); LoadProfileEditor(newSelection); ProfileFeedback(""); UpdateProfileDeleteButtons();
        } catch(Exception ex) {
            // The clamp keeps the reload index valid after a rollback: with nothing selected (-1)
            // it loads index 0, and an index past the end lands on the last profile.
            profileStore=json.Deserialize<MiningProfileStore>(snapshot); LoadProfileEditor(Math.Max(0,Math.Min(selected,profileStore.Profiles.Count-1))); ProfileFeedback("Could not change modes: "+ex.Message);
        }
    }
    private string ProfileFile { get { return Path.Combine(root,"mining-profiles.json"); } }
    private void BuildOverviewProfiles(Panel page) {
        overviewProfileSlot.DropDownStyle=ComboBoxStyle.DropDownList; overviewProfileSlot.SetBounds(510,3,300,30); overviewProfileSlot.Anchor=AnchorStyles.Top|AnchorStyles.Right; page.Controls.Add(overviewProfileSlot);
        // LoadProfileEditor clears and refills this picker, which raises SelectedIndexChanged. The
        // fillingProfile check stops that from starting another load.
        overviewProfileSlot.SelectedIndexChanged+=delegate { if(!fillingProfile) LoadProfileEditor(overviewProfileSlot.SelectedIndex); };
        Button save=Button("Save",Ink,Color.White); save.SetBounds(823,3,110,30); save.Anchor=AnchorStyles.Top|AnchorStyles.Right; save.Click+=delegate { SaveProfileEditor(); }; page.Controls.Add(save);
        overviewProfileMessage=PageText(page,"",0,62,935,16,8);
    }
    /// <summary>
    /// The same text goes to the power, game and overview message labels, so feedback shows on
    /// whichever page is open.
    /// </summary>
    private void ProfileFeedback(string text) { profileMessage.Text=gameMessage.Text=overviewProfileMessage.Text=text; }
    /// <summary>
    /// Strings are excluded because a string is itself IEnumerable of chars. A null or single
    /// string yields an empty list, and null items are skipped.
    /// </summary>
    private static List<string> Strings(object value) { List<string> result=new List<string>(); IEnumerable list=value as IEnumerable; if(list!=null&&!(value is string)) foreach(object item in list) if(item!=null) result.Add(Convert.ToString(item)); return result; }
    private void InitializeProfiles() {
        if(File.Exists(ProfileFile)) {
            profileStore=json.Deserialize<MiningProfileStore>(File.ReadAllText(ProfileFile));
            // An invalid file throws instead of being replaced, so the user's data is not
            // overwritten. The .previous file it names is the backup that SaveProfileFile keeps.
            if(profileStore==null||profileStore.Profiles==null||profileStore.Profiles.Count<1||profileStore.ActiveSlot<0||profileStore.ActiveSlot>=profileStore.Profiles.Count) throw new InvalidDataException("Invalid profiles file. Restore mining-profiles.json.previous.");
            return;
        }
        // With no profiles file, the store is seeded from the older rules file.
        profileStore=new MiningProfileStore();
        Dictionary<string,object> old=ReadJson(Path.Combine(root,"Mining-App-Rules.json"));
        // The loop runs only for index 0, giving one profile named "Everyday mining". BlockedNames
        // become pause entries, while AllowedNames and AllowedSteamFolders become exclude entries.
        for(int index=0;index<1;index++) { MiningProfile profile=new MiningProfile { Name=index==0 ? "Everyday mining" : "Profile "+(index+1) }; profile.PauseEntries=Strings(old.ContainsKey("BlockedNames") ? old["BlockedNames"] : null); profile.ExcludeEntries=Strings(old.ContainsKey("AllowedNames") ? old["AllowedNames"] : null); profile.ExcludeEntries.AddRange(Strings(old.ContainsKey("AllowedSteamFolders") ? old["AllowedSteamFolders"] : null)); profileStore.Profiles.Add(profile); }
        // Saving at once means the next start takes the load path above instead of migrating
        // again.
        SaveProfileFile();
    }
    private void SaveProfileFile() {
        // The complete JSON goes to a .tmp file first, so the real file is never left
        // half-written. File.Replace swaps it in and keeps the old file as .previous, and
        // File.Move is used only when no file exists yet.
        string temporary=ProfileFile+".tmp"; File.WriteAllText(temporary,json.Serialize(profileStore));
        if(File.Exists(ProfileFile)) File.Replace(temporary,ProfileFile,ProfileFile+".previous"); else File.Move(temporary,ProfileFile);
    }
    private Label PageText(Panel p,string text,int x,int y,int width,int height,int size) { Label label=Label(text,size,Ink); label.SetBounds(x,y,width,height); p.Controls.Add(label); return label; }
    private void Number(Panel page,NumericUpDown input,string title,int x,int y,int min,int max,int value) {
        // NumericUpDown throws on a Value outside Minimum and Maximum, so the value is clamped
        // first. For example, a default of 70 with a minimum of 75 becomes 75.
        PageText(page,title,x,y,410,25,10); input.SetBounds(x,y+28,130,30); input.Minimum=min; input.Maximum=max; input.Value=Math.Max(min,Math.Min(max,value)); page.Controls.Add(input);
    }
    private void Check(Panel page,CheckBox input,string title,int x,int y) { input.Text=title; input.SetBounds(x,y,860,31); input.ForeColor=Ink; page.Controls.Add(input); }
    private void ProfilePicker(Panel page,ComboBox picker) { picker.DropDownStyle=ComboBoxStyle.DropDownList; picker.SetBounds(0,66,400,30); page.Controls.Add(picker); picker.SelectedIndexChanged+=delegate { if(fillingProfile) return; LoadProfileEditor(picker.SelectedIndex); }; }
    private void DetectGpuMinimum() {
        try {
            // nvidia-smi is asked for the minimum and default power limits as bare numbers, so a
            // percentage floor for the GPU control can be derived.
            ProcessStartInfo info=new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"nvidia-smi.exe"),"--query-gpu=power.min_limit,power.default_limit --format=csv,noheader,nounits");
            info.UseShellExecute=false; info.CreateNoWindow=true; info.RedirectStandardOutput=true;
            // The output must split into exactly two invariant-culture numbers with a positive
            // default. Otherwise gpuMinimum keeps its previous value. The floor is rounded up and
            // clamped to 1–100, so 100 W of 250 W gives 40%. A process still running after 2
            // seconds is killed, and any exception is ignored.
            using(Process process=Process.Start(info)) { if(!process.WaitForExit(2000)) { process.Kill(); return; } string[] values=process.StandardOutput.ReadToEnd().Trim().Split(','); double minimum,maximum; if(values.Length==2&&double.TryParse(values[0],NumberStyles.Float,CultureInfo.InvariantCulture,out minimum)&&double.TryParse(values[1],NumberStyles.Float,CultureInfo.InvariantCulture,out maximum)&&maximum>0) gpuMinimum=Math.Max(1,Math.Min(100,(int)Math.Ceiling(minimum/maximum*100))); }
        } catch { }
    }
    private void BuildPowerProfiles() {
        // Order matters here. The store must exist before LoadProfileEditor runs, and gpuMinimum
        // must be known before the GPU label, input and slider use it.
        InitializeProfiles(); DetectGpuMinimum(); Panel page=NewPage("Power profiles");
        PageText(page,"Power settings",0,6,900,42,20);
        ProfilePicker(page,profileSlot); activeProfileNote=PageText(page,"",430,69,260,34,10);
        Button apply=Button("Apply changes",Ink,Color.White); apply.SetBounds(720,63,190,40); apply.Click+=delegate { SaveProfileEditor(); }; page.Controls.Add(apply);

        PmcCard nameCard=ProfileCard(page,123,126); PageText(nameCard,"Profile name",24,17,830,25,11);
        // profileName is moved into the card. Removing it from the page first stops it from being
        // parented twice in the layout.
        profileName.SetBounds(24,53,852,44); page.Controls.Remove(profileName); nameCard.Controls.Add(profileName);

        PmcCard powerCard=ProfileCard(page,274,224);
        // The default of 70 is raised by Number when the detected minimum is higher.
        Number(powerCard,gpuLimit,"GPU power limit (%) · minimum "+gpuMinimum+"%",24,22,gpuMinimum,100,70);
        Number(powerCard,cpuLimit,"CPU maximum processor state (%)",474,22,1,100,100);
        gpuLimit.Width=cpuLimit.Width=320;
        // Each slider starts from its input's already-clamped value, so it begins inside its own
        // range.
        TrackBar gpu=new TrackBar { Minimum=gpuMinimum,Maximum=100,Value=(int)gpuLimit.Value,TickStyle=TickStyle.None,Bounds=new Rectangle(24,105,320,38),SmallChange=1,LargeChange=5,AccessibleName="GPU power percent" };
        TrackBar cpu=new TrackBar { Minimum=1,Maximum=100,Value=(int)cpuLimit.Value,TickStyle=TickStyle.None,Bounds=new Rectangle(474,105,320,38),SmallChange=1,LargeChange=5,AccessibleName="CPU maximum percent" };
        powerCard.Controls.Add(gpu); powerCard.Controls.Add(cpu);
        // The slider and input update each other. This does not loop, because ValueChanged fires
        // only when a value actually changes.
        gpu.ValueChanged+=delegate { gpuLimit.Value=gpu.Value; }; gpuLimit.ValueChanged+=delegate { gpu.Value=(int)gpuLimit.Value; };
        cpu.ValueChanged+=delegate { cpuLimit.Value=cpu.Value; }; cpuLimit.ValueChanged+=delegate { cpu.Value=(int)cpuLimit.Value; };
        PageText(powerCard,"Adjust the sliders, then Apply changes. GPU and CPU limits update while mining.",24,158,830,42,10);

        PmcCard displayCard=ProfileCard(page,524,300);
        Check(displayCard,preventSleep,"Prevent automatic sleep while mining",24,17);
        Check(displayCard,keepDisplay,"Keep the display on while mining",24,61);
        Check(displayCard,disableSaver,"Disable the screen saver while mining",24,105);
        Number(displayCard,displayMinutes,"Display off after (minutes; 0 = never)",24,161,0,240,10);
        Number(displayCard,sleepMinutes,"Sleep after (minutes; 0 = never)",474,161,0,240,30);
        PageText(displayCard,"Your original power plan and screen saver return on pause or stop. Keep-display and prevent-sleep options override their timers.",24,243,830,43,9);

        PmcCard protectionCard=ProfileCard(page,850,212);
        // The pause range of 70–90 and resume range of 40–85 bound each field. SaveProfileEditor
        // also requires resume to be at least 5 °C below pause.
        Number(protectionCard,pauseTemp,"Pause at GPU temperature (°C)",24,17,70,90,84);
        Number(protectionCard,resumeTemp,"Resume below (°C) · stable for 30 sec",474,17,40,85,74);
        Number(protectionCard,resumeDelay,"Game-close delay (seconds)",24,111,3,120,6);
        PageText(protectionCard,"Miner priority",474,111,400,25,10); priorityChoice.Items.AddRange(new object[] { "Normal","BelowNormal","Idle" }); priorityChoice.SetBounds(474,139,330,32); protectionCard.Controls.Add(priorityChoice);
        Button applyBottom=Button("Apply changes",Ink,Color.White); applyBottom.SetBounds(0,1092,240,44); applyBottom.Click+=delegate { SaveProfileEditor(); }; page.Controls.Add(applyBottom);
        profileMessage=PageText(page,"Apply changes while mining. Game lists update next start.",0,1160,900,65,10);

        // LoadProfileEditor fills the game-page controls and also writes to the overview picker
        // and message label, so all of these must exist before it runs.
        BuildGamePriority(); LoadProfileEditor(profileStore.ActiveSlot);
    }
    private PmcCard ProfileCard(Panel page,int y,int height) { PmcCard card=new PmcCard { Bounds=new Rectangle(0,y,925,height),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right }; page.Controls.Add(card); return card; }
    private void BuildGamePriority() {
        Panel page=NewPage("Game priority");
        PageText(page,"Game priority & exclusions",0,6,900,42,20);
        ProfilePicker(page,gameProfileSlot);
        PageText(page,"Pause for games from these launchers. The launcher app itself does not pause mining. Exclusions always win.",0,115,880,48,10);
        // launcherList holds the checked launchers that SelectedLaunchers and LoadProfileEditor
        // use. Its items follow LauncherIds order, which the index-based syncing below depends on.
        launcherList.CheckOnClick=true; launcherList.MultiColumn=true; launcherList.ColumnWidth=270; launcherList.SetBounds(0,176,870,91); launcherList.Items.AddRange(LauncherIds);
        PmcCard launcherCard=new PmcCard { Bounds=new Rectangle(0,176,910,154) }; page.Controls.Add(launcherCard);
        // Toggles fill a three-column grid; row 4, for example, sits at x 314, y 44. The copied
        // index gives each handler its own row, and setting the list only when it differs stops
        // the two controls from echoing each other.
        for(int row=0;row<LauncherIds.Length;row++) { int captured=row; PmcToggle toggle=new PmcToggle { Text=LauncherIds[row],Bounds=new Rectangle(18+row%3*296,10+row/3*34,286,32) }; toggle.CheckedChanged+=delegate { if(launcherList.GetItemChecked(captured)!=toggle.Checked) launcherList.SetItemChecked(captured,toggle.Checked); }; launcherToggles.Add(toggle); launcherCard.Controls.Add(toggle); }
        // ItemCheck fires before the list's state changes, so e.NewValue is the state to copy to
        // the matching toggle.
        launcherList.ItemCheck+=delegate(object sender,ItemCheckEventArgs e) { if(launcherToggles[e.Index].Checked!=(e.NewValue==CheckState.Checked)) launcherToggles[e.Index].Checked=e.NewValue==CheckState.Checked; };
        // Select all and Clear change launcherList, and the toggles follow through the ItemCheck
        // handler.
        Button selectAll=Button("Select all launchers",Ink,Color.White); selectAll.SetBounds(0,284,200,35); selectAll.Click+=delegate { for(int index=0;index<launcherList.Items.Count;index++) launcherList.SetItemChecked(index,true); }; page.Controls.Add(selectAll);
        Button clearAll=Button("Clear launchers",Color.White,Ink); clearAll.SetBounds(215,284,170,35); clearAll.Click+=delegate { for(int index=0;index<launcherList.Items.Count;index++) launcherList.SetItemChecked(index,false); }; page.Controls.Add(clearAll);

        AddGameList(page,pauseGames,"Always pause for these games / apps",0,346);
        AddGameList(page,excludeGames,"Exclude: let these run alongside mining",450,346);
        PageText(page,"Extra library folders · works with other launchers and portable games",0,609,880,25,10);
        customFolders.SetBounds(0,641,870,87); customFolders.HorizontalScrollbar=true; page.Controls.Add(customFolders);
        Button addFolder=Button("Add library folder",Ink,Color.White); addFolder.SetBounds(0,742,190,35); addFolder.Click+=delegate { BrowseFolder(customFolders); }; page.Controls.Add(addFolder);
        Button removeFolder=Button("Remove selected",Color.White,Ink); removeFolder.SetBounds(205,742,190,35); removeFolder.Click+=delegate { RemoveSelected(customFolders); }; page.Controls.Add(removeFolder);
        Button scan=Button("Scan installed libraries",Ink,Color.White); scan.SetBounds(0,805,225,38); scan.Click+=delegate { ScanLibraries(); }; page.Controls.Add(scan);
        PageText(page,"Detected locations · nonstandard/protected installs may need a custom folder or EXE rule",0,859,880,25,9);
        discoveredLibraries.SetBounds(0,897,870,116); discoveredLibraries.HorizontalScrollbar=true; page.Controls.Add(discoveredLibraries);
        // discoveredPaths is read by the list box's index, so it must stay in the same order as
        // discoveredLibraries' items.
        Button excludeLibrary=Button("Exclude selected location",Color.White,Ink); excludeLibrary.SetBounds(0,1027,245,35); excludeLibrary.Click+=delegate { if(discoveredLibraries.SelectedIndex>=0) AddUnique(excludeGames,discoveredPaths[discoveredLibraries.SelectedIndex]); }; page.Controls.Add(excludeLibrary);
        Button save=Button("Save",Ink,Color.White); save.SetBounds(0,1084,210,42); save.Click+=delegate { SaveProfileEditor(); }; page.Controls.Add(save);
        gameMessage=PageText(page,"Add an EXE path, executable name or folder. Remove entries with Remove selected. Game lists update next time mining starts. Power changes apply immediately.",0,1144,880,70,9);
        // Every control at or below y 284, other than the card, moves down 76 to clear the
        // launcher card, whose bottom is at 330. For example, Select all moves from 284 to 360.
        foreach(Control c in page.Controls) if(c.Top>=284&&c!=launcherCard) c.Top+=76;
    }
    /// <summary>
    /// Entries are trimmed before the duplicate check. The check is an exact, case-sensitive string
    /// match, and blank input is ignored.
    /// </summary>
    private static void AddUnique(ListBox list,string entry) { if(!string.IsNullOrWhiteSpace(entry)&&!list.Items.Contains(entry.Trim())) list.Items.Add(entry.Trim()); }
    private static void RemoveSelected(ListBox list) { if(list.SelectedIndex>=0) list.Items.RemoveAt(list.SelectedIndex); }
    private void BrowseFolder(ListBox list) {
        using(FolderBrowserDialog d=new FolderBrowserDialog { Description="Select a game or library folder" }) if(d.ShowDialog(this)==DialogResult.OK) AddUnique(list,d.SelectedPath);
    }
    private void AddGameList(Panel page,ListBox list,string title,int x,int y) {
        PageText(page,title,x,y,420,26,10); list.SetBounds(x,y+35,420,116); list.HorizontalScrollbar=true; page.Controls.Add(list);
        Button addFile=Button("Add EXE",Ink,Color.White); addFile.SetBounds(x,y+164,122,34); addFile.Click+=delegate { using(OpenFileDialog d=new OpenFileDialog { Filter="Programs (*.exe)|*.exe",Title="Choose game executable" }) if(d.ShowDialog(this)==DialogResult.OK) AddUnique(list,d.FileName); }; page.Controls.Add(addFile);
        Button addFolder=Button("Add folder",Color.White,Ink); addFolder.SetBounds(x+132,y+164,122,34); addFolder.Click+=delegate { BrowseFolder(list); }; page.Controls.Add(addFolder);
        Button remove=Button("Remove selected",Color.White,Ink); remove.SetBounds(x+264,y+164,156,34); remove.Click+=delegate { RemoveSelected(list); }; page.Controls.Add(remove);
        TextBox name=new TextBox { Bounds=new Rectangle(x,y+209,282,26) }; page.Controls.Add(name);
        // The name box is cleared only when non-blank text was submitted, even if AddUnique
        // skipped it as a duplicate.
        Button addName=Button("Add name",Color.White,Ink); addName.SetBounds(x+292,y+206,128,32); addName.Click+=delegate { if(!string.IsNullOrWhiteSpace(name.Text)) { AddUnique(list,name.Text); name.Clear(); } }; page.Controls.Add(addName);
    }
    private static List<string> Entries(ListBox list) { List<string> values=new List<string>(); foreach(object item in list.Items) values.Add(Convert.ToString(item)); return values; }
    List<string> SelectedLaunchers() { List<string> result=new List<string>(); foreach(object item in launcherList.CheckedItems) result.Add(Convert.ToString(item)); return result; }
    /// <summary>
    /// An out-of-range index, such as -1 from an empty picker, is ignored.
    /// </summary>
    void LoadProfileEditor(int index) {
        if(index<0||index>=profileStore.Profiles.Count) return;
        // The flag is cleared in finally, so an exception while filling cannot leave the pickers'
        // handlers silenced.
        fillingProfile=true;
        try {
            profileSlot.Items.Clear(); gameProfileSlot.Items.Clear(); overviewProfileSlot.Items.Clear();
            // All three pickers are rebuilt from the store, so renames, additions and deletions
            // appear everywhere.
            for(int item=0;item<profileStore.Profiles.Count;item++) { string name=profileStore.Profiles[item].Name; profileSlot.Items.Add(name); gameProfileSlot.Items.Add(name); overviewProfileSlot.Items.Add(name); }
            profileSlot.SelectedIndex=gameProfileSlot.SelectedIndex=overviewProfileSlot.SelectedIndex=index;
            MiningProfile profile=profileStore.Profiles[index];
            // Each stored value is clamped to its control's range, because NumericUpDown rejects
            // out-of-range values. The GPU clamp uses the control's own Minimum, which is the
            // detected floor.
            profileName.Text=profile.Name; gpuLimit.Value=Math.Max(gpuLimit.Minimum,Math.Min(gpuLimit.Maximum,profile.GpuPercent)); cpuLimit.Value=Math.Max(1,Math.Min(100,profile.CpuPercent));
            displayMinutes.Value=Math.Max(0,Math.Min(240,profile.DisplayMinutes)); sleepMinutes.Value=Math.Max(0,Math.Min(240,profile.SleepMinutes));
            pauseTemp.Value=Math.Max(70,Math.Min(90,profile.PauseTemperature)); resumeTemp.Value=Math.Max(40,Math.Min(85,profile.ResumeTemperature));
            resumeDelay.Value=Math.Max(3,Math.Min(120,profile.ResumeDelaySeconds));
            preventSleep.Checked=profile.PreventSleep; keepDisplay.Checked=profile.KeepDisplayOn; disableSaver.Checked=profile.DisableScreenSaver;
            priorityChoice.SelectedItem=profile.Priority;
            // A profile with no Launchers list leaves every launcher unchecked.
            for(int item=0;item<launcherList.Items.Count;item++) launcherList.SetItemChecked(item,profile.Launchers!=null&&profile.Launchers.Contains(LauncherIds[item]));
            pauseGames.Items.Clear(); excludeGames.Items.Clear(); customFolders.Items.Clear();
            foreach(string item in profile.PauseEntries??new List<string>()) AddUnique(pauseGames,item);
            foreach(string item in profile.ExcludeEntries??new List<string>()) AddUnique(excludeGames,item);
            // Excluded folder names are shown in the same list as exclude entries.
            // SaveProfileEditor separates them again.
            foreach(string item in profile.ExcludeFolderNames??new List<string>()) AddUnique(excludeGames,item);
            foreach(string item in profile.CustomRoots??new List<string>()) AddUnique(customFolders,item);
            // The note shows the active slot's name, which may differ from the profile being
            // edited.
            activeProfileNote.Text="Active: "+profileStore.Profiles[profileStore.ActiveSlot].Name;
            overviewProfileMessage.Text="Active: "+profileStore.Profiles[profileStore.ActiveSlot].Name+". Choose a profile and click Save to use it.";
        } finally { fillingProfile=false; }
        UpdateProfileDeleteButtons();
    }
    void SaveProfileEditor() {
        if(stopping||DateTime.UtcNow<launchingUntil) { ProfileFeedback("Wait for mining to finish starting or stopping."); return; }
        if(pendingProfileRequest!="") { ProfileFeedback("Wait for the current power change to finish."); return; }
        // For example, pause 84 with resume 80 is rejected because 80 > 79, while resume 79 is
        // accepted.
        if(resumeTemp.Value>pauseTemp.Value-5) { ProfileFeedback("Resume temperature must be at least 5 °C below pause temperature."); return; }
        // LoadProfileEditor sets all three pickers to the same index, so profileSlot stands for
        // whichever page made the edit.
        int index=profileSlot.SelectedIndex;
        if(index<0) return;
        // The stored folder names are copied and kept only if they are still in the exclude list,
        // so removing one in the editor drops it.
        List<string> folderNames=new List<string>(profileStore.Profiles[index].ExcludeFolderNames??new List<string>()).FindAll(excludeGames.Items.Contains);
        // A blank name becomes "Profile N", with N counted from 1.
        MiningProfile profile=new MiningProfile {
            Name=string.IsNullOrWhiteSpace(profileName.Text) ? "Profile "+(index+1) : profileName.Text.Trim(),
            GpuPercent=(int)gpuLimit.Value,CpuPercent=(int)cpuLimit.Value,PreventSleep=preventSleep.Checked,KeepDisplayOn=keepDisplay.Checked,DisableScreenSaver=disableSaver.Checked,DisplayMinutes=(int)displayMinutes.Value,SleepMinutes=(int)sleepMinutes.Value,
            PauseTemperature=(int)pauseTemp.Value,ResumeTemperature=(int)resumeTemp.Value,ResumeDelaySeconds=(int)resumeDelay.Value,
            Priority=Convert.ToString(priorityChoice.SelectedItem),Launchers=SelectedLaunchers(),PauseEntries=Entries(pauseGames),ExcludeEntries=Entries(excludeGames).FindAll(item=>!folderNames.Contains(item)),CustomRoots=Entries(customFolders),ExcludeFolderNames=folderNames
        };
        // Saving also makes this profile active. When mining is live, RequestLiveProfile is asked
        // to apply it now.
        try { profileStore.Profiles[index]=profile; profileStore.ActiveSlot=index; SaveProfileFile(); LoadProfileEditor(index); if(live) RequestLiveProfile(); else ProfileFeedback("Saved. Ready for your next mining session."); }
        catch(Exception ex) { ProfileFeedback("Could not save profile: "+ex.Message); }
    }
    void ScanLibraries() {
        // Only one discovery process runs at a time; a second click while it runs is refused.
        if(discoveryProcess!=null&&!discoveryProcess.HasExited) { gameMessage.Text="Library scan is already running."; return; }
        try {
            // Request options are passed to the discovery script through a JSON file rather than
            // on the command line.
            File.WriteAllText(Path.Combine(root,"discovery-request.json"),json.Serialize(new Dictionary<string,object>{{"Launchers",SelectedLaunchers()},{"CustomRoots",Entries(customFolders)}}));
            ProcessStartInfo info=new ProcessStartInfo("powershell.exe","-NoProfile -ExecutionPolicy Bypass -File \""+Path.Combine(root,"Launcher-Discovery.ps1")+"\" -RequestFile \""+Path.Combine(root,"discovery-request.json")+"\" -OutputFile \""+Path.Combine(root,"discovered-games.json")+"\"");
            // The script is started without waiting for it, and discoveryProcess is kept so the
            // running check above can see it.
            info.UseShellExecute=false; info.CreateNoWindow=true; discoveryProcess=Process.Start(info); gameMessage.Text="Scanning selected launchers. You can keep using the dashboard.";
        }
        catch(Exception ex) { gameMessage.Text="Scan could not start: "+ex.Message; }
    }
}
