using KspHost;
using KspMod.Example;
using UnityEngine.UIElements;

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

// R&D: the screen with the mod's tab, chosen; the sidebar shows the body selected on the map.
host.OpenResearch();
host.ResearchTab.Click();
Host.Wait(0.5f);
Console.WriteLine();
Console.WriteLine("R&D, the K.E.R.N.E.L tab: the system map, a line per column,");
Console.Write(host.PrintMap());
Console.WriteLine("and the sidebar of the body selected on it:");
Console.Write(host.PrintSidebar());

host.SidebarArea("Grasslands").Q<Button>("header").Click();
Engine.Tick();
host.SidebarExperiment("Grasslands", "Crew Observation, Landed").SendEvent(new PointerEnterEvent());
Engine.Tick();
Console.WriteLine();
Console.WriteLine("Kerbin's Grasslands opened, pointing at the crew's observation there:");
Console.Write(host.PrintSidebar());

host.SelectBody("Mun");
Engine.Tick();
Console.WriteLine();
Console.WriteLine("The Mun selected on the map:");
Console.Write(host.PrintMap());
Console.Write(host.PrintSidebar());
