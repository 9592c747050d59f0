// The start: stands in for the server program that loads server functions. It does the host's part only:
// reads the settings, creates the schema when missing, sets the global server properties, then creates,
// starts and (on Enter or SIGTERM) stops ItemsManager and waits for its loops to end.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Common.GlobalProperties;
using Common.Helper;
using Common.Helper.Extention;
using Common.Service.ServiceHelper;
using DbManager.DbOperatons;
using Server.SF_ItemsManager;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            AppSettings.Load(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.ini"));
            DatabaseEntities.EnsureSchema(AppSettings.Get("BoConnectionString"));
            if (!AppSettings.Get("HoConnectionString").IsNullOrEmpties())
                DatabaseEntities.EnsureSchema(AppSettings.Get("HoConnectionString"));

            var properties = GlobalServerProperty.Instance();
            var url = AppSettings.Get("HeadOfficeUrl");
            if (!url.IsNullOrEmpties())
                properties.Client = new HeadOfficeClient(url);
            properties.ItemsImageFolder = Directory.CreateDirectory(AppSettings.Get("ItemsImageFolder") ?? "images/items").FullName;
            properties.CashCategoryImageFolder = Directory.CreateDirectory(AppSettings.Get("CashCategoryImageFolder") ?? "images/cash").FullName;

            var manager = new ItemsManager();
            manager.Start();
            Logger.Info("ItemsManager started; press Enter or send SIGTERM to stop.");

            using (var stop = new ManualResetEventSlim())
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); }))
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); }))
            {
                if (!Console.IsInputRedirected)
                    new Thread(() => { Console.ReadLine(); stop.Set(); }) { IsBackground = true }.Start();
                stop.Wait();
            }

            manager.Stop();
            manager.WaitForLoops();
            Logger.Info("ItemsManager stopped.");
            return 0;
        }
    }
}
