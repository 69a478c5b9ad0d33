/*
 * Runs each custom action of CustomActions against a session opened on CustomActions.msi. Each
 * test first seeds registry keys, folders, processes or the thread culture, then checks session
 * properties, feature request states, registry values and files. xUnit builds a new instance for
 * every test, so each test gets its own session, and Dispose closes it and deletes every key and
 * folder any test may have made. Actions that show message boxes run through Answer, which answers
 * them from a timer.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;
using Actions = CustomActions.CustomActions;

// Each test opens a session as example/RunAction.exe does, through DTF and the msi.dll stand-in.
// The stand-in keeps one session, so the tests run one after another in this one class.
public class CustomActionsTests : IDisposable
{
    /// <summary>
    /// Registry.SetValue needs a full path starting with the hive name; the constants below are
    /// instead relative to Registry.LocalMachine or Registry.CurrentUser.
    /// </summary>
    const string Software = @"HKEY_LOCAL_MACHINE\SOFTWARE\";
    const string Component = "{0F1E2D3C-4B5A-6978-8796-A5B4C3D2E1F0}";
    const string ActiveSetup = @"SOFTWARE\Microsoft\Active Setup\Installed Components\" + Component;
    const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
    static readonly string[] OldProducts = { "{6DDD8F06-8519-45CC-B887-408935CEF3BA}", "{E9FF4E9F-EBA5-416C-8B3C-B1712D7CCDE1}" };
    /// <summary>
    /// The last segment is the packed form of {DD1C473C-B6A1-4F4E-BD83-14AA90AC6CB9} under
    /// msiexec's Packed rule, so "msiexec /x" of that code deletes this key.
    /// </summary>
    const string SketchupProduct = @"Software\Microsoft\Installer\Products\C374C1DD1A6BE4F4DB3841AA09CAC69B";
    static readonly string Jaltazo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Jaltazo");
    static readonly string Menu = Path.Combine(Jaltazo, "Jaltazo for AutoCAD", "Menu");

    /// <summary>
    /// A field initializer, so it runs once per test instance, opening the package the same way as
    /// RunAction.
    /// </summary>
    readonly Session session = Installer.OpenPackage("CustomActions.msi", true);

    public void Dispose()
    {
        // Closed before cleanup so the next test's instance can open its own session.
        session.Close();
        // With false, DeleteSubKeyTree skips absent keys, so cleanup works whichever of these keys
        // a test actually created.
        foreach (string key in new[] { @"SOFTWARE\Autodesk", ActiveSetup, Uninstall + OldProducts[0], Uninstall + OldProducts[1] })
            Registry.LocalMachine.DeleteSubKeyTree(key, false);
        // Active Setup is cleared in HKCU too, because UpdateActiveSetup writes its Version to
        // both hives.
        Registry.CurrentUser.DeleteSubKeyTree(ActiveSetup, false);
        Registry.CurrentUser.DeleteSubKeyTree(SketchupProduct, false);
        if (Directory.Exists(Jaltazo)) Directory.Delete(Jaltazo, true);
    }

    /// <summary>
    /// Writes the same name to ProductName and ProductNameGlob, so the test results do not depend
    /// on which of the two values the action reads.
    /// </summary>
    static void RegisterAcad(string key, string name)
    {
        Registry.SetValue(Software + key, "ProductName", name);
        Registry.SetValue(Software + key, "ProductNameGlob", name);
        Registry.SetValue(Software + key, "AcadLocation", @"C:\Program Files\Autodesk\" + name);
    }

    // Runs an action and answers each message box it shows; gives how many boxes it answered.
    static int Answer(DialogResult answer, Func<ActionResult> action, out ActionResult result)
    {
        // Counts the ticks that found an open form, which is the number of boxes answered.
        int boxes = 0;
        using (var timer = new System.Windows.Forms.Timer { Interval = 300 })
        {
            // The Tick handler runs on this thread's message loop; a modal box pumps that loop
            // while the action waits in it, so ticks keep arriving during the call.
            timer.Tick += (s, e) =>
            {
                // Between boxes no form is open and the tick does nothing.
                if (Application.OpenForms.Count == 0) return;
                // Setting DialogResult closes the modal form with that answer.
                Application.OpenForms[0].DialogResult = answer;
                boxes++;
            };
            // Started before the action, since the action blocks until its boxes are closed.
            timer.Start();
            result = action();
        }
        // The timer was disposed on leaving the using block, so no tick fires after the action
        // returns.
        return boxes;
    }

    [Fact]
    public void SetLanguageSetsLcidOnlyUnderJapanese()
    {
        // Saved and restored in finally so that other tests keep their own culture.
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        try
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            Assert.Equal(ActionResult.Success, Actions.SetLanguage(session));
            Assert.Equal("", session["LCID"]);
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ja-JP");
            Assert.Equal(ActionResult.Success, Actions.SetLanguage(session));
            // 1041 is the Windows LCID for ja-JP; under en-US, LCID stays empty.
            Assert.Equal("1041", session["LCID"]);
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    [Fact]
    public void UpdateActiveSetupCountsTheVersionFromOneInBothHivesOrFails()
    {
        // CustomActionData carries the component code that names the Active Setup key.
        session["CustomActionData"] = Component;
        Assert.Equal(ActionResult.Success, Actions.UpdateActiveSetup(session));
        Assert.Equal("1", Registry.LocalMachine.OpenSubKey(ActiveSetup).GetValue("Version"));
        // A Version that does not parse still leaves "1" in HKCU; the action's return value is not
        // checked here.
        Registry.LocalMachine.CreateSubKey(ActiveSetup).SetValue("Version", "not a number");
        Actions.UpdateActiveSetup(session);
        Assert.Equal("1", Registry.CurrentUser.OpenSubKey(ActiveSetup).GetValue("Version"));
        // From 3 the action writes 4 to both hives.
        Registry.LocalMachine.CreateSubKey(ActiveSetup).SetValue("Version", "3");
        Assert.Equal(ActionResult.Success, Actions.UpdateActiveSetup(session));
        Assert.Equal("4", Registry.LocalMachine.OpenSubKey(ActiveSetup).GetValue("Version"));
        Assert.Equal("4", Registry.CurrentUser.OpenSubKey(ActiveSetup).GetValue("Version"));
        // Registry key names are limited to 255 characters.
        session["CustomActionData"] = new string('x', 300); // too long a key name for the registry
        Assert.Equal(ActionResult.Failure, Actions.UpdateActiveSetup(session));
    }

    [Fact]
    public void EnableVCFeatureRaisesTheRuntimeOfTheChosenVersion()
    {
        string key = @"Autodesk\AutoCAD\R24.1\ACAD-5101:409";
        RegisterAcad(key, "AutoCAD 2021");
        Directory.CreateDirectory(Path.Combine(Menu, "cache"));
        // The chosen key maps to ACAD 2021, so that feature is set Local, the 2019 feature
        // Advertised, and the menu cache is removed.
        session["LISTBOX_ACAD"] = key;
        Assert.Equal(ActionResult.Success, Actions.EnableVCFeature(session));
        Assert.Equal(key, session["ACAD"]);
        Assert.Equal("AutoCAD 2021", session["ACADNAME"]);
        Assert.Equal(@"C:\Program Files\Autodesk\AutoCAD 2021", session["ACADLOCATION"]);
        Assert.Equal(InstallState.Local, session.Features["Feature_vc140"].RequestState);
        Assert.Equal(InstallState.Local, session.Features["Feature_vc140_ACAD2021"].RequestState);
        Assert.Equal(InstallState.Advertised, session.Features["Feature_vc140_ACAD2019"].RequestState);
        Assert.False(Directory.Exists(Path.Combine(Menu, "cache")));

        // Choosing R23.1 reverses the two states; this key is not registered, and only the
        // features are checked.
        session["LISTBOX_ACAD"] = @"Autodesk\AutoCAD\R23.1\ACAD-3001:409";
        Actions.EnableVCFeature(session);
        Assert.Equal(InstallState.Local, session.Features["Feature_vc140_ACAD2019"].RequestState);
        Assert.Equal(InstallState.Advertised, session.Features["Feature_vc140_ACAD2021"].RequestState);
    }

    [Fact]
    public void EnableVCFeatureWithoutChoiceChangesNothing()
    {
        // With no LISTBOX_ACAD, the cache folder survives and Feature_vc140 keeps the Unknown
        // state.
        Directory.CreateDirectory(Path.Combine(Menu, "cache"));
        Assert.Equal(ActionResult.Success, Actions.EnableVCFeature(session));
        Assert.Equal("", session["ACAD"]);
        Assert.Equal(InstallState.Unknown, session.Features["Feature_vc140"].RequestState);
        Assert.True(Directory.Exists(Path.Combine(Menu, "cache")));
    }

    [Fact]
    public void DeleteMenuDeletesSubfoldersAndKeepsFiles()
    {
        // The nested folder shows that whole subtrees go; menu.cuix at the Menu root must remain.
        Directory.CreateDirectory(Path.Combine(Menu, "cache", "deep"));
        File.WriteAllText(Path.Combine(Menu, "menu.cuix"), "");
        Assert.Equal(ActionResult.Success, Actions.DeleteMenu(session));
        Assert.Empty(Directory.GetDirectories(Menu));
        Assert.True(File.Exists(Path.Combine(Menu, "menu.cuix")));
    }

    [Theory]
    [InlineData("Kill", "acad", "PointCloudEngine")]
    [InlineData("Kill4Browser", "Jaltazo.Browser")]
    public void KillEndsTheNamedProcesses(string action, params string[] names)
    {
        // A random temp folder keeps copies from different runs apart.
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        var processes = Array.ConvertAll(names, name =>
        {
            // Each copy of sleep takes a process name the action looks for, and runs for 60
            // seconds unless it is killed.
            File.Copy("/bin/sleep", Path.Combine(folder, name));
            return Process.Start(Path.Combine(folder, name), "60");
        });
        try
        {
            Assert.Equal(ActionResult.Success, (ActionResult)typeof(Actions).GetMethod(action).Invoke(null, new object[] { session }));
            Assert.All(processes, process => Assert.True(process.WaitForExit(5000)));
        }
        finally
        {
            // Kills any survivors so a failed test leaves no running copies.
            foreach (Process process in processes) if (!process.HasExited) process.Kill();
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void PopulateAcadListboxListsEachRegisteredProduct()
    {
        RegisterAcad(@"Autodesk\AutoCAD\R24.1\ACAD-5101:409", "AutoCAD 2021");
        RegisterAcad(@"Autodesk\AutoCAD\R24.3\ACAD-7100:407", "AutoCAD 2024");
        Assert.Equal(ActionResult.Success, Actions.PopulateAcadListbox(session));
        // The property name comes first, then one "|key#name" entry per product.
        Assert.Equal(@"LISTBOX_ACAD|Autodesk\AutoCAD\R24.1\ACAD-5101:409#AutoCAD 2021|Autodesk\AutoCAD\R24.3\ACAD-7100:407#AutoCAD 2024", session["AI_LISTBOX_DATA"]);
    }

    [Fact]
    public void PopulateAcadListboxWithoutAutoCadGivesThePropertyNameAlone()
    {
        Actions.PopulateAcadListbox(session);
        Assert.Equal("LISTBOX_ACAD", session["AI_LISTBOX_DATA"]);
    }

    [Fact]
    public void RemoveOldVersionsStopsAtTheFirstNo()
    {
        // Both old products are registered, but the first No ends the run: one box and UserExit.
        foreach (string guid in OldProducts) Registry.LocalMachine.CreateSubKey(Uninstall + guid).SetValue("UninstallString", "msiexec /x " + guid);
        Assert.Equal(1, Answer(DialogResult.No, () => Actions.RemoveOldVersions(session), out ActionResult result));
        Assert.Equal(ActionResult.UserExit, result);
    }

    [Fact]
    public void RemoveOldVersionsSketchupNoKeepsTheProduct()
    {
        // The HKCU Products key under its packed code is what the SketchUp action finds; after No,
        // the key must still exist.
        Registry.SetValue(@"HKEY_CURRENT_USER\" + SketchupProduct, "ProductName", "Jaltazo4SketchUp");
        Assert.Equal(1, Answer(DialogResult.No, () => Actions.RemoveOldVersionsSketchup(session), out ActionResult result));
        Assert.Equal(ActionResult.UserExit, result);
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(SketchupProduct));
    }

    [Fact]
    public void RemoveOldVersionsWithNothingRegisteredShowsNoBox()
    {
        // With nothing registered, both actions return Success without showing a box.
        Assert.Equal(0, Answer(DialogResult.No, () => Actions.RemoveOldVersionsSketchup(session), out ActionResult sketchup));
        Assert.Equal(0, Answer(DialogResult.No, () => Actions.RemoveOldVersions(session), out ActionResult acad));
        Assert.Equal(ActionResult.Success, sketchup);
        Assert.Equal(ActionResult.Success, acad);
    }
}
