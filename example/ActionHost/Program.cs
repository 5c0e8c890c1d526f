// ActionHost: an example that does the document-capture host's part and no more. It loads the
// action from a settings file through ActionFactory, hands the files in, runs the action and
// saves it back, so that the token and the album id stay for the next run.
// Usage: ActionHost.exe SETTINGS FILE...
using System;
using System.ComponentModel;
using Mivolix.Action;

namespace ActionHost
{
    internal class Program
    {
        private static int Main(string[] args)
        {
            ActionFactory factory = new ActionFactory();
            IAction action = factory.Create(factory.GetSupportedTypeId()[0], args[0]);
            for (int i = 1; i < args.Length; i++)
            {
                action.AddFile(new HostFileInfo(args[i]));
            }
            action.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
            {
                Console.WriteLine("{0}%", e.ProgressPercentage);
            };
            try
            {
                action.DoAction();
            }
            catch (ActionException e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
            action.Save(args[0]);
            return 0;
        }
    }
}
