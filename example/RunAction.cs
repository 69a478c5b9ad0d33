// Does Windows Installer's part for one custom action: opens a session, sets each NAME=value
// argument as a property, calls the [CustomAction] method named by the first argument with that
// session, and prints what it returned.
// Usage: mono RunAction.exe ACTION [NAME=value ...]
using System;
using Microsoft.Deployment.WindowsInstaller;

static class RunAction
{
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: RunAction.exe ACTION [NAME=value ...]");
            return 2;
        }
        using (Session session = Installer.OpenPackage("CustomActions.msi", true))
        {
            for (int i = 1; i < args.Length; i++)
            {
                int eq = args[i].IndexOf('=');
                session[args[i].Substring(0, eq)] = args[i].Substring(eq + 1);
            }
            var action = typeof(CustomActions.CustomActions).GetMethod(args[0]);
            var result = (ActionResult)action.Invoke(null, new object[] { session });
            Console.WriteLine(args[0] + " returned " + result);
            return result == ActionResult.Success ? 0 : 1;
        }
    }
}
