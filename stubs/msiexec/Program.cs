// Stand-in for Windows Installer's msiexec, the host that loads BrandingCustomAction and calls its
// [CustomAction] methods: `mono msiexec.exe PACKAGE [PROPERTY=VALUE]... ACTION...` runs each named action
// in a Session of the package, then the deferred actions that they scheduled, each in a Session of its
// own with its data; it stops at the first failure and prints each component's request state.
using System;
using System.Linq;
using System.Reflection;
using Intel.Deployment.Branding;
using Microsoft.Deployment.WindowsInstaller;

public static class Program
{
    public static int Main(string[] args)
    {
        string package = args[0];
        var properties = args.Skip(1).Where(arg => arg.Contains("=")).ToDictionary(arg => arg.Substring(0, arg.IndexOf('=')), arg => arg.Substring(arg.IndexOf('=') + 1));
        var session = new Session(package, properties);
        bool succeeded = args.Skip(1).Where(arg => !arg.Contains("=")).All(action => Run(action, session));
        for (int i = 0; succeeded && i < session.DeferredActions.Count; i++)
        {
            var deferred = session.DeferredActions[i];
            Console.WriteLine("CustomActionData: " + deferred.Value);
            // Deferred actions here see all properties; under Windows Installer they read only
            // CustomActionData and a few others.
            succeeded = Run(deferred.Key, new Session(package, properties, deferred.Value));
        }
        foreach (ComponentInfo component in session.Components)
        {
            Console.WriteLine("Component {0}: {1}", component.Name, component.RequestState);
        }
        Console.WriteLine(succeeded ? "Installation succeeded." : "Installation failed (1603).");
        return succeeded ? 0 : 1603;
    }

    private static bool Run(string action, Session session)
    {
        Console.WriteLine("Action start: " + action);
        MethodInfo method = typeof(CustomActions).GetMethods().First(m => m.Name == action && m.IsDefined(typeof(CustomActionAttribute)));
        var result = (ActionResult)method.Invoke(null, new object[] { session });
        Console.WriteLine("Action ended: {0}. Return value: {1}.", action, result);
        return result == ActionResult.Success;
    }
}
