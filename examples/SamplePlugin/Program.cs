// Plays the iiko Front host with the stand-in of stubs/Resto.Front.Api and loads the sample plugin.
using System;
using System.IO;
using Resto.Front.Api;
using Resto.Front.Api.Data.Screens;
using SamplePlugin;

var dataDirectory = args.Length > 0 ? args[0] : Directory.CreateTempSubdirectory("sample-plugin-").FullName;
var host = new FrontHost(dataDirectory, "Terminal 1", "Main hall", "Sample restaurant", "Sample company").Start();
host.AddUser("Cashier", SampleConstantsService.CashierPin);

using (new SampleFrontPlugin())
{
    host.SignIn(SampleConstantsService.CashierPin);
    host.ShowScreen(new OrderScreen());
    host.ShowScreen(new LockScreen());
}

Console.WriteLine($"Data directory: {dataDirectory}");
