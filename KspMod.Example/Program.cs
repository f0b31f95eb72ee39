using KspHost;
using KspMod.Example;

// The ledger window in the VAB: the game loads with the mod, the player opens the window from its toolbar
// button, then submits a report while it is open.
var host = Host.Start(Console.Out);
host.EnterVab();
host.VabButton.Click();
Console.WriteLine();
Console.WriteLine("The ledger once the game has loaded:");
Console.Write(host.PrintLedger());

host.Submit("SurfaceSurvey_Sample_Mun_Surface_MunMidlands", 30f);
Engine.Tick(0.6f);
Console.WriteLine();
Console.WriteLine("The ledger after a surface sample from the Mun's Midlands:");
Console.Write(host.PrintLedger());
